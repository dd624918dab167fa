/*
 * Acts as the client side of a control channel over an RPC connection, sending login and
 * token-update requests and turning server notifications into events. Both requests stamp the
 * client version onto an AuthTokenContract, start an RPC task and return a handler at once; a
 * continuation later hands that handler the result or a translated exception. Remedy and token
 * notifications come in from the IControlChannelRemedyEvents source given to the constructor and
 * are raised again as this class's own events. A disconnect from the RPC layer, or Dispose, sets
 * Connection to Disconnected and raises OnControlChannelClosed.
 */
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient
    {
        /// <summary>
        /// Starts as Connected in the constructor, so the RPC link is taken to be up already; only
        /// HandleDisconnect changes it, and nothing sets it back to Connected.
        /// </summary>
        public Connection Connection { get; private set; }

        private readonly IRpcCommunication _rpc;
        /// <summary>
        /// Written into every outgoing contract by RequestWithTask, so the gateway sees the same
        /// version on login and on token updates.
        /// </summary>
        private readonly int _clientVersion;

        /// <summary>
        /// Each remedy event from the service is forwarded through a Notify method, so subscribers
        /// attach to this client rather than to the RPC service.
        /// </summary>
        public ControlChannelClient(IRpcCommunication rpc, IControlChannelRemedyEvents controlChannelRemedyClientRpcService,
            int clientVersion)
        {
            Connection = Connection.Connected;
            _clientVersion = clientVersion;
            _rpc = rpc;
            _rpc.OnDisconnected += HandleDisconnect;

            controlChannelRemedyClientRpcService.OnDisplayMessage += NotifyOnDisplayMessage;
            controlChannelRemedyClientRpcService.OnReason += NotifyOnReason;
            controlChannelRemedyClientRpcService.OnEnterPassword += NotifyOnEnterPassword;
            controlChannelRemedyClientRpcService.OnOtpAuth += NotifyOnOtpAuth;
            controlChannelRemedyClientRpcService.OnTokenRenewal += NotifyOnTokenRenewal;
            controlChannelRemedyClientRpcService.OnTokenRevocation += NotifyOnRevocation;
            controlChannelRemedyClientRpcService.OnSessionRemoved += NotifyOnSessionRemoved;
        }

        /// <summary>
        /// The disconnect handler is detached before the RPC object is disposed, so a disconnect
        /// raised while disposing does not reach HandleDisconnect; the explicit call after it then
        /// marks the channel closed and raises OnControlChannelClosed a single time.
        /// </summary>
        public void Dispose()
        {
            _rpc.OnDisconnected -= HandleDisconnect;
            _rpc.Dispose();

            HandleDisconnect();
        }

        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;
        public event ControlChannelClosedDelegate OnControlChannelClosed;

        public IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            // claimsToken must not be null here, unlike in BeginUpdateTokens; the other tokens may
            // be.
            Log.Debug($"[Login: begin with '{claimsToken.Info.TokenId}']");

            // Returned to the caller before the request finishes; its CreateRequest callback
            // receives the outcome later.
            var handler = new ControlChannelRequestHandler<bool>();

            var request = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            var task = RequestWithTask<bool>("login", request);
            // The continuation runs whatever the outcome (success, fault or cancellation), and
            // ContinueTaskResult turns that outcome into one AsyncRequestResult.
            task.ContinueWith(resultTask => ContinueTaskResult(task, handler.CreateRequest()));

            return handler;
        }

        public IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken,
            UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug("[UpdateTokens]");

            var handler = new ControlChannelRequestHandler<bool>();

            // Every token is optional here; a null token becomes a null field in the contract
            // instead of an exception.
            var request = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            var task = RequestWithTask<bool>("update-tokens", request);
            task.ContinueWith(resultTask => ContinueTaskResult(task, handler.CreateRequest()));

            return handler;
        }

        /// <summary>
        /// Maps a finished task to a result: a fault carries default(T) with the translated inner
        /// exception, and success carries the task's value with no error.
        /// </summary>
        private static void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>> callback)
        {
            if (task.IsFaulted)
            {
                // A task fault wraps the real error in an AggregateException, so the inner
                // exception is the one whose RPC error code gets mapped; a null inner exception
                // comes back as null.
                callback(new AsyncRequestResult<T>(default(T), ConvertFromErrorCode(task.Exception?.InnerException)));
            }
            else if (task.IsCanceled)
            {
                // Cancellation gives default(T) (false for bool) with no error, which the callback
                // cannot tell apart from a successful false.
                callback(new AsyncRequestResult<T>(default(T), null));
            }
            else
            {
                callback(new AsyncRequestResult<T>(task.Result, null));
            }
        }

        private Task<T> RequestWithTask<T>(string method, AuthTokenContract contract)
        {
            // Sets the version on the caller's contract object itself, so the contract is changed
            // before it is sent.
            contract.Version = _clientVersion;
            try
            {
                // Only an RpcException thrown synchronously while starting the request is caught
                // here; errors that fault the returned task are translated later in
                // ContinueTaskResult.
                return _rpc.RequestWithObjectTask<T>(method, contract);
            }
            catch (RpcException e)
            {
                throw ConvertFromErrorCode(e);
            }
        }

        /// <summary>
        /// Translates an RPC error code into an exception that says which token or state must be
        /// replaced; any other exception, or null, is returned unchanged.
        /// </summary>
        private static Exception ConvertFromErrorCode(Exception e)
        {
            var exception = e as RpcException;
            if (exception == null)
                return e;

            // The numeric code is cast straight to the private enum, so a code of 5 becomes
            // ClaimsTokenExpired and yields NewClaimsTokenRequiredException.
            var errorCode = (ControlChannelErrorCodes)exception.RpcError.Code;
            switch (errorCode)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenNeedsRefreshException(errorCode.ToString(), e);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(errorCode.ToString(), e);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(errorCode.ToString(), e);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn("Gateway did not accept the device claims.");
                    return new UntrustedClaimsTokenInvalidException(errorCode.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException("Internal Server Error on gateway. " + e.Message + ".", e);
                // InvalidMessage (2), and any code outside the enum, end up here as a generic
                // OperationFailedException.
                default:
                    return new OperationFailedException("Something is not right. " + e.Message + ".", e);
            }
        }

        /// <summary>
        /// Reached from the RPC OnDisconnected event and from Dispose; the reason passed on is
        /// always General.
        /// </summary>
        private void HandleDisconnect()
        {
            Log.Debug("Control channel is disconnected.");
            Connection = Connection.Disconnected;

            NotifyOnControlChannelClosed(DisconnectReason.General);
        }

        /// <summary>
        /// The Notify methods forward each service event unchanged; with no subscriber they do
        /// nothing.
        /// </summary>
        private void NotifyOnDisplayMessage(RemedyDisplayMessage remedyDisplayMessage)
        {
            OnDisplayMessage?.Invoke(remedyDisplayMessage);
        }

        private void NotifyOnReason(RemedyReason remedyReason)
        {
            OnReason?.Invoke(remedyReason);
        }

        private void NotifyOnEnterPassword(RemedyEnterPassword enterPassword)
        {
            OnEnterPassword?.Invoke(enterPassword);
        }

        private void NotifyOnOtpAuth(RemedyOtp remedyOtp)
        {
            OnOtpAuth?.Invoke(remedyOtp);
        }

        private void NotifyOnTokenRenewal(TokenRenewal token)
        {
            OnTokenRenewal?.Invoke(token);
        }

        private void NotifyOnRevocation(TokenRevocation token)
        {
            OnTokenRevocation?.Invoke(token);
        }

        private void NotifyOnSessionRemoved(SessionRemoved session)
        {
            OnSessionRemoved?.Invoke(session);
        }

        private void NotifyOnControlChannelClosed(DisconnectReason reason)
        {
            OnControlChannelClosed?.Invoke(reason);
        }

        /// <summary>
        /// The RPC error codes are cast directly onto these members, so each number must keep the
        /// value shown here.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError = 1,
            InvalidMessage = 2,
            ClaimsTokenInvalid = 3,
            EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5,
            EntitlementTokenExpired = 6,
            EntitlementTokenRevoked = 7,
            ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9
        }
    }
}
