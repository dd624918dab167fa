/*
 * Drives one gateway's control channel as a polled state machine. Process is called with the
 * current time and does work only once the reconnect timeout reports a timeout. It then rebuilds
 * the control-channel client when it is missing or disconnected, and carries out the pending token
 * action (Login, Update or Nothing) through request handlers that are polled again on later calls.
 * Token events from the token provider and the untrusted-claims consumer set that pending action.
 * Exceptions from the channel become validity changes on the shared token provider or changes to
 * the backoff. Dispose detaches the event handlers attached in the constructor.
 */
using System;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// Buffer added to the reconnect timeout when the gateway reports an incompatible API
        /// version.
        /// </summary>
        private const int TimeoutOnApiIncompatible = 30;
        private IControlChannelClient _controlChannelClient;
        private IControlChannelRequestHandler<bool> _loginRequestHandler;
        private IControlChannelRequestHandler<bool> _updateTokensRequestHandler;
        /// <summary>
        /// Set when the gateway asked for a fresh claims token; while true, no login is sent. A new
        /// claims token, a SessionNotFoundException or CleanUp clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every token event and cleared when a login or update request is sent; if it is
        /// true once a request has finished, the tokens sent were already out of date.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly Base.Types.Timeout _controlChannelReconnectTimeout;
        private readonly string _siteName;
        private readonly string _gatewayDebugString;

        public LogicStatus Status { get; private set; }
        public string GatewayName { get; }

        private enum TokenActions
        {
            Nothing,
            Login,
            Update,
        }
        /// <summary>
        /// Starts at Login, so the first connected pass logs in; a token event never turns a
        /// pending Login into Update.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;

        public GatewayLogic(
            string siteName,
            string gatewayName,
            IControlChannelFactory controlChannelFactory,
            ITokenProvider tokenProvider,
            IUntrustedClaimsTokenConsumer untrustedTokenConsumer,
            Base.Types.Timeout increasingTimeout)
        {
            _siteName = siteName;
            GatewayName = gatewayName;
            _tokenProvider = tokenProvider;
            _gatewayDebugString = controlChannelFactory.ControlChannelUrl?.Host;
            _controlChannelFactory = controlChannelFactory;

            _controlChannelReconnectTimeout = increasingTimeout;
            // Process sets Normal before each attempt and returns to Inactive after any result
            // other than Failed, so only failures and most exceptions leave the backoff armed.
            _controlChannelReconnectTimeout.TimeoutBehavior = Base.Types.Timeout.Behavior.Inactive;

            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
        }

        public void AddTimeoutBuffer(int timeout)
        {
            _controlChannelReconnectTimeout.AddTimeoutBuffer(timeout);
        }

        public void ChangeTimeoutBehavior(Base.Types.Timeout.Behavior behavior)
        {
            _controlChannelReconnectTimeout.TimeoutBehavior = behavior;
        }

        public void ForceReconnect()
        {
            // Only changes the pending action; the current channel is kept, and a new login goes
            // out on the next pass that runs while it is connected and no claims token is awaited.
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Drops any in-flight update handler so its result is never collected, and a new update
        /// carrying the current tokens is built instead. A pending Login is kept, because a login
        /// already sends the claims, untrusted and entitlement tokens.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
                _tokenAction = TokenActions.Update;
        }

        private void HandleClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            if (claimsToken == null)
                return;

            Log.Info($"New claims token [{claimsToken.Info.TokenId}] supplied for gateway '{_gatewayDebugString}'. Will send it.");

            NewTokenArrived();
            // Cleared after queuing the action, so a login held back by a claims-token refresh can
            // go ahead on the next pass.
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            // No update is queued while the provider still marks entitlement tokens Expired or the
            // data is null.
            if (_tokenProvider.EntitlementTokensValidity == Provider.Interfaces.TokenValidity.Expired ||
                authorizationData == null)
                return;

            Log.Info($"New entitlement token supplied for gateway '{_gatewayDebugString}'. Will send it.");

            NewTokenArrived();
        }

        private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken)
        {
            if (untrustedClaimsToken == null)
                return;

            Log.Info($"New device claims supplied for gateway '{_gatewayDebugString}'. Will send it.");

            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// The factory is cleaned up before the client is disposed, the same order as the reconnect
        /// path in ProcessInternal. The action ends at Nothing, and the unsubscribes stop further
        /// token events from queuing work.
        /// </summary>
        private void CleanUp()
        {
            if (_controlChannelClient != null)
            {
                Log.Debug("Disposing control channel client");

                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        /// <summary>
        /// Status becomes Idle only when ProcessInternal returns Success. Continue and Aborted
        /// return without touching Status, while Failed and every caught exception fall through to
        /// Working.
        /// </summary>
        public void Process(Base.Types.Time currentTime)
        {
            if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
                return;

            try
            {
                // Re-armed at Normal before the attempt, so a Failed result or an exception leaves
                // the wait in place for the next call.
                _controlChannelReconnectTimeout.ActivateTimeout(currentTime, Base.Types.Timeout.Behavior.Normal);

                ProcessResult result = ProcessInternal();
                if (result != ProcessResult.Failed)
                {
                    _controlChannelReconnectTimeout.TimeoutBehavior = Base.Types.Timeout.Behavior.Inactive;

                    if (result == ProcessResult.Success)
                        Status = LogicStatus.Idle;

                    return;
                }
            }
            catch (ClaimsTokenNeedsRefreshException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' could not process the claims token. Will refresh the token. Reason: {e.Message}");

                // NeedsRefresh asks the provider for a refreshed claims token; the login waits
                // until that token's event clears _waitingClaimsTokenUpdate.
                _tokenProvider.ClaimsTokenValidity = Provider.Interfaces.TokenValidity.NeedsRefresh;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the claims token. Will get a new claims token from controller. Reason: {e.Message}");

                // With both tokens marked Expired, ProcessInternal returns Failed straight away
                // until the provider supplies new ones.
                _tokenProvider.ClaimsTokenValidity = Provider.Interfaces.TokenValidity.Expired;
                _tokenProvider.EntitlementTokensValidity = Provider.Interfaces.TokenValidity.Expired;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' rejected the entitlement token. Will get new entitlement tokens from controller. Reason: {e.Message}");

                _tokenProvider.EntitlementTokensValidity = Provider.Interfaces.TokenValidity.Expired;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version [{e.Message}] with gateway '{_gatewayDebugString}'.");
                // Lengthens the backoff so an incompatible gateway is retried less often.
                _controlChannelReconnectTimeout.AddTimeoutBuffer(TimeoutOnApiIncompatible);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn($"Gateway '{_gatewayDebugString}' does not recognize us.");
                // Clears the backoff and any claims-token wait, and queues a new login on the
                // existing channel.
                _controlChannelReconnectTimeout.TimeoutBehavior = Base.Types.Timeout.Behavior.Inactive;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (System.IO.IOException e)
            {
                Log.Warn($"Connection/request to gateway '{_gatewayDebugString}' failed. {e.Message}");
            }
            catch (Exception e) when (e is UntrustedClaimsTokenInvalidException || e is OperationFailedException)
            {
                Log.Error($"Connection to gateway '{_gatewayDebugString}' failed due to '{e.Message}'");
            }

            Status = LogicStatus.Working;
        }

        private ProcessResult ProcessInternal()
        {
            // Expired tokens give Failed, which keeps the backoff armed; no channel is created or
            // used.
            if (_tokenProvider.ClaimsTokenValidity == Provider.Interfaces.TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == Provider.Interfaces.TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            // A lost connection is torn down here and rebuilt in the same call below.
            if (_controlChannelClient != null && _controlChannelClient.Connection == Connection.Disconnected)
            {
                Log.Warn($"Gateway connection to '{_gatewayDebugString}' is lost. Will reconnect.");

                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }

            if (_controlChannelClient == null)
            {
                Log.Info($"Creating a new gateway connection to '{_gatewayDebugString}'.");

                try
                {
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (System.IO.IOException e)
                {
                    Log.Error($"Connection problem with gateway '{_gatewayDebugString}'. Reason: {e.Message}");
                    return ProcessResult.Failed;
                }

                // A new client means a new session: handlers from the old channel are dropped and
                // a login is forced.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
        }

        /// <summary>
        /// Login and Update can both run in one call. For example, a token arrives while a login is
        /// in flight, so _hasIncomingTokenDuringRequest is true; the login succeeds, the action
        /// becomes Update, and the second block sends the newer tokens at once. A pending request
        /// returns Continue without changing the action, so the same handler is polled next time.
        /// If the channel is not Connected, neither block runs and Success is returned.
        /// </summary>
        private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult result = HandleLoginRequest(controlChannelClient);
                if (result == ProcessResult.Aborted)
                {
                    // Wait until we have a valid token available; the login stays pending, so
                    // the claims-token event leads to a login and not to an update.
                    return result;
                }
                else
                {
                    if (result == ProcessResult.Failed)
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the login request.");

                    if (result != ProcessResult.Success)
                        return result;

                    Log.Info($"Successfully logged into gateway '{_gatewayDebugString}'.");
                }

                // No token changed during the login, so the login already carried the latest
                // tokens and nothing remains to send.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return result;
                }

                _tokenAction = TokenActions.Update;
            }
            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                ProcessResult result = HandleUpdateTokensRequest(controlChannelClient);
                if (result == ProcessResult.Aborted)
                {
                    // Wait until we have a valid token available for the update
                }
                else
                {
                    if (result == ProcessResult.Failed)
                        Log.Info($"Gateway '{_gatewayDebugString}' has rejected the update-tokens request.");

                    if (result != ProcessResult.Success)
                        return result;

                    Log.Info($"Successfully updated tokens on gateway '{_gatewayDebugString}'.");

                    // Tokens changed after this update was sent, so the action stays Update and
                    // Continue is returned, and another update follows on a later pass.
                    if (_hasIncomingTokenDuringRequest)
                        return ProcessResult.Continue;
                }

                // Also reached on Aborted: when there are no tokens at all the update is dropped,
                // and a later token event queues it again.
                _tokenAction = TokenActions.Nothing;
            }

            return ProcessResult.Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            if (_loginRequestHandler == null)
            {
                // With no claims token nothing is sent and the login is Aborted, not counted as
                // done; _tokenAction stays Login until a claims token arrives.
                if (!CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
                    return ProcessResult.Aborted;
            }

            // While the response is outstanding, the same handler is kept and polled again on
            // later calls.
            if (!_loginRequestHandler.ResultCollected())
                return ProcessResult.Continue;

            // The field is cleared before the result is read, so any later login starts a new
            // request.
            IControlChannelRequestHandler<bool> requestHandler = _loginRequestHandler;
            _loginRequestHandler = null;

            return requestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        /// <summary>
        /// Only the claims token is required; the untrusted claims token and the site's entitlement
        /// token are passed without a null check.
        /// </summary>
        private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            UntrustedClaimsToken untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info($"Logging in to gateway '{_gatewayDebugString}'.");

            // Reset just before sending, so only events after this point mark the request as out
            // of date.
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                if (!CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
                    return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
                return ProcessResult.Continue;

            IControlChannelRequestHandler<bool> requestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;

            return requestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler<bool> requestHandler)
        {
            requestHandler = null;

            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            UntrustedClaimsToken untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteName);

            // The update goes ahead if at least one of the three tokens exists; it is skipped only
            // when all three are null.
            if (claimsToken == null && untrustedClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info($"Updating tokens at gateway '{_gatewayDebugString}'.");

            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlementToken);
            return true;
        }
    }
}
