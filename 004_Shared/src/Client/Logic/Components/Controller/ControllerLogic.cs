/*
 * Runs the client's periodic work with a controller. Each Process call, once a backoff timeout has
 * elapsed, runs one pass of InternalProcess, which moves a token update state machine forward and
 * does only the steps that the state, token validity and certificate flags call for. In order, a
 * pass may migrate to the next CA certificate, start an interactive renewal, initialize the API,
 * refresh or reissue the claims token, fetch entitlement tokens, check the next CA certificate and
 * update the VPN certificate. Because of this order, one step that succeeds can let the next one
 * run in the same pass. Token validity and the certificate force flag live in the shared
 * providers, while the state, retry counter and renewal handler are kept here.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// Raised with false and an error message in these cases: onboarding is required, the
        /// claims update fails with an argument error, no entitlement token comes back, or
        /// connection failures use up all retries.
        /// </summary>
        public event LogoutDelegate OnLogout;

        /// <summary>
        /// Number of connection failures in a row that a non-service client tolerates, while a
        /// token is Expired, before it logs out.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;

        private readonly ControllerUrl _controllerUrl;

        private readonly IdentityProvider _identityProvider;
        private readonly ActionCenter _actionCenter;
        private readonly ProviderHandlerFactory _providerHandlerFactory;

        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public LogicStatus Status { get; private set; }

        /// <summary>
        /// Backoff timeout that gates Process. It is armed before every pass and made inactive only
        /// when a pass finishes without an exception, so a failed pass delays the next one.
        /// </summary>
        private readonly Timeout _controllerTimeout;

        /// <summary>
        /// Current step of the token update state machine; the transitions are listed at the enum.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;

        private readonly DeviceInfo _deviceInfo;
        private readonly ControllerApi _controllerApi;

        /// <summary>
        /// Handler of the interactive renewal. While it exists, no second renewal is started. It is
        /// cleaned up and cleared only after a successful claims token update.
        /// </summary>
        private ProviderHandler _renewTokenProviderHandler;
        /// <summary>
        /// Shared by the claims and entitlement steps. It is reset to the maximum on success or on
        /// an unauthorized response, and lowered on each tolerated connection failure.
        /// </summary>
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;

        /// <summary>
        /// When true, the connection-failure filters below never match, so such errors skip the
        /// retry count and go straight to Process.
        /// </summary>
        private readonly bool _isService;

        /// <summary>
        /// Starts true and is set back to true after each successful claims update, so the next CA
        /// certificate is checked once at start and once after each new claims token.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        /// <summary>
        /// Shall the client display a warning beacause of this installation's security policy.
        /// Displaying that warning might re-start authentication so this variable needs to be retrieved regularly.
        /// </summary>
        public PasswordWarningContract PasswordWarning { get; private set; }

        /// <summary>
        /// Each successful claims update overwrites PasswordWarning, so a cleared warning can come
        /// back after the next update.
        /// </summary>
        public void ClearPasswordWarning()
        {
            PasswordWarning = null;
        }

        public ControllerLogic(bool isService, ControllerUrl controllerUrl, IdentityProvider identityProvider, ControllerApi controllerApi,
            DeviceInfo deviceInfo, ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory, ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider)
        {
            _isService = isService;

            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
            _providerHandlerFactory = providerHandlerFactory;
            _tokenProvider = tokenProvider;
            _deviceInfo = deviceInfo;

            Status = LogicStatus.Working;

            // Both tokens start as Valid, so no token update is requested until the provider's
            // validity is changed, for example by a CA migration or an unauthorized response.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;

            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Any pending renewal handler is cleaned up before the controller API.
        /// </summary>
        public void Dispose()
        {
            _renewTokenProviderHandler?.CleanUp();

            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            // Working is reported on every call, even one that returns early because the timeout
            // has not elapsed. Idle is reported only after a pass that finishes.
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime)) return;

            try
            {
                // The timeout is armed before the pass, so it stays armed if InternalProcess
                // throws and the next pass waits. Only a clean pass makes it inactive again.
                _controllerTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                InternalProcess(_controllerUrl, _identityProvider);
                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error(string.Format(
                    "SSL certificate of controller '{0}' is not accepted. Will check next CA certificate. Reason: {1}", _controllerUrl, e.Message));
                // Flags the certificate provider so that the next pass first tries to migrate to
                // the next CA certificate.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
            catch (HttpNotAcceptableException e)
            {
                // Unlike the other failures, this one escapes Process, wrapped as an API version
                // mismatch.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (HttpPreconditionFailedException)
            {
                Log.Info(string.Format("On-boarding failure during claims token renewal at '{0}'. Will logout.", _controllerUrl));
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError e)
            {
                Log.Error(string.Format("Internal Server Error (HTTP 500) received from controller '{0}'. Message: {1}",
                    _controllerUrl, e.Message));
            }
            catch (HttpException e)
            {
                // Other HTTP and IO failures are only logged; the armed timeout delays the next
                // try.
                Log.Error(string.Format("Request to controller '{0}' has been rejected. Reason: {1}", _controllerUrl, e.Message));
            }
            catch (IOException e)
            {
                Log.Error(string.Format("Connection to controller '{0}' has failed. Reason: {1}", _controllerUrl, e.Message));
            }
        }

        /// <summary>
        /// Creates a new handler for the current identity provider and starts renewal with
        /// timeLeft. When renewal completes, its callback copies the handler's provider settings
        /// back and sets UpdateClaimsToken, which a later pass acts on.
        /// </summary>
        private void StartTokenRenewal(int timeLeft)
        {
            _renewTokenProviderHandler = _providerHandlerFactory.CreateProviderHandler(_actionCenter, _identityProvider);

            _renewTokenProviderHandler.RenewToken(timeLeft, () =>
            {
                _identityProvider.CopySettings(_renewTokenProviderHandler.Provider);
                _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
            }, true);
        }

        private void InternalProcess(ControllerUrl controllerUrl, IdentityProvider selectedProvider)
        {
            // Done first so that a successful migration can mark the claims token Expired, which
            // the steps below pick up in this same pass.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                if (_controllerApi.MigrateNextCaCertificate(controllerUrl))
                {
                    //Since the old CA is migrated, the security on the user tokens is also reset, so the claims token needs to be updated.
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                }
            }

            // A renewal starts only when no handler exists. While one does, the state stays
            // StartTokenRenewal and no claims step runs until the handler's callback changes the
            // state.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal && _renewTokenProviderHandler == null)
            {
                //First change status to avoid duplicate sign-in windows.
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

                // The revocation time of the current claims token is passed on as the time left
                // for renewal, so ClaimsToken must already be set here.
                var timeLeft = _tokenProvider.GetRevocationTime(_tokenProvider.ClaimsToken.Info.TokenId);
                StartTokenRenewal(timeLeft);
            }

            //If the client is expired then we need fully re-authenticate. Else we just need a token update, so we
            //just force update of the claims token (It will be cheked if we have seed).
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                // For example, NeedsRefresh gives RefreshClaimsToken. An Expired token with a
                // provider that needs UI gives StartTokenRenewal; otherwise the result is
                // UpdateClaimsToken.
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (selectedProvider.RequireUiAction())
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                else
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }
            // Entitlement is queued on its own only when no claims work is pending, because a
            // successful claims update moves to UpdateEntitlement by itself.
            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // Initialization needs a controller URL and a CA certificate, and it ends the pass.
            // Every later step requires an initialized API, so they run on the next pass.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");
                _controllerApi.ReinitializeFetcher(controllerUrl, 4);
                return;
            }

            // If the refresh fails, the token is marked Expired and the state becomes
            // UpdateClaimsToken, so the full claims update below is tried in this same pass.
            if (ShouldRefreshClaimsToken(_identityProvider))
            {
                Log.Info("Refreshing claims token.");
                try
                {
                    var renewedClaimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                    Log.Info(string.Format("Refresh succeeded. Claims Token: [{0}]", renewedClaimsToken.Info));

                    _tokenProvider.ClaimsToken = renewedClaimsToken;
                    _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                }
                catch (HttpNotFoundException)
                {
                    Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpUnauthorizedException)
                {
                    Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpException e)
                {
                    Log.Warn("Unexpected HTTP response from the controller while refreshing the claims token. Reason: " + e.Message);
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            if (ShouldUpdateClaimsToken(_identityProvider))
            {
                try
                {
                    // Success resets the retries, clears the renewal handler and re-arms the CA
                    // check. It moves to UpdateEntitlement, so entitlement tokens are fetched just
                    // below in the same pass.
                    var response = _controllerApi.UpdateClaimsToken(_deviceInfo, selectedProvider);
                    PasswordWarning = response.PasswordWarning;

                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                    _checkNextCaCertificate = true;
                    _renewTokenProviderHandler?.CleanUp();
                    _renewTokenProviderHandler = null;
                }
                catch (HttpUnauthorizedException e)
                {
                    //Reset retry count if the error is unauthorized.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;

                    Log.Warn(string.Format("Authentication to '{0}' failed while renewing claims token. " +
                                           "Prompting user to re-authenticate.", controllerUrl));

                    // The next pass opens a sign-in window only if no renewal handler exists. An
                    // existing handler is kept and is just shown the error.
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(e.Message));
                }
                catch (ArgumentException e)
                {
                    Log.Warn("Claims token update failed. " + e.Message);
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")"));
                    // Returns instead of rethrowing, so Process treats the pass as complete and
                    // makes the timeout inactive.
                    return;
                }
                catch (Exception e) when (e is CryptographicException || e is HttpSeeOtherException)
                {
                    Log.Info(string.Format("Authentication to '{0}' has been redirected to an external SAML provider while " +
                                           "renewing claims token. Prompting user to re-authenticate.", controllerUrl));

                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(e.Message));
                }
                catch (Exception e) when (_isService == false && _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired &&
                                          (e is IOException || e is HttpException))
                {
                    // The counter starts at 5 and each matching failure lowers it, so the fifth
                    // failure in a row (5 to 0) raises OnLogout. The exception is rethrown either
                    // way, so Process logs it and the timeout delays the next try.
                    _tokenUpdateRetriesLeft--;
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info(string.Format("Claims token could not be updated after {0} retries. Logging out.", MaxTokenUpdateRetries));
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }

                    _renewTokenProviderHandler?.DisplayErrorMessage(new ErrorMessage(e.Message));
                    throw;
                }
            }

            if (ShouldUpdateEntitlementToken())
            {
                try
                {
                    var entitlementTokenResult = _controllerApi.UpdateEntitlementTokens();
                    // An empty token list logs out at once and ends the pass without changing the
                    // state.
                    if (entitlementTokenResult.Tokens.Count == 0)
                    {
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                        return;
                    }

                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                }
                catch (HttpUnauthorizedException)
                {
                    //Reset retry count if the error is unauthorized.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;

                    Log.Info(string.Format("Entitlement token request to controller '{0}' has been rejected. " +
                                           "Claims token will be updated.", controllerUrl));
                    // Marks the claims token Expired and queues a claims update. That update runs
                    // on a later pass, because the claims step has already run in this one.
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (Exception e) when (_isService == false && (e is IOException || e is HttpException) &&
                                          _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
                {
                    // Same counting as the claims step and the same counter, but only while the
                    // entitlement tokens are Expired.
                    _tokenUpdateRetriesLeft--;
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info(string.Format("Entitlement token could not be renewed after {0} retries. Logging out.", MaxTokenUpdateRetries));
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }
                    throw;
                }
            }

            if (ShouldCheckNextCaCertificate())
            {
                var claimsToken = _tokenProvider.ClaimsToken;
                // The flag is cleared only after the call returns, so a retrieval that throws is
                // tried again on the next pass.
                _certificateProvider.RetrieveNextCaCertificate(controllerUrl, _controllerApi.CoreApi, claimsToken);
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateVpnCertificate())
            {
                // Runs whenever the VPN certificate is missing or forced and a claims token exists
                // that is not Expired, and it is checked again on every pass.
                _controllerApi.UpdateVpnCertificate(_controllerUrl);
            }
        }

        private bool ShouldInitialize()
        {
            // Attempted only while the API is uninitialized and both a controller URL and a CA
            // certificate are present.
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        private bool ShouldUpdateEntitlementToken()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            return _controllerApi.IsInitialized &&
                   (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
                   _tokenProvider.ClaimsToken != null && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }

        /// <summary>
        /// NoUpdate goes to RefreshClaimsToken, StartTokenRenewal, UpdateClaimsToken or
        /// UpdateEntitlement, depending on token validity. StartTokenRenewal becomes
        /// TokenRenewalOngoing once a handler is made, and the handler's callback sets
        /// UpdateClaimsToken. A successful refresh returns to NoUpdate, while a failed one goes to
        /// UpdateClaimsToken. A claims update leads to UpdateEntitlement, and a successful
        /// entitlement update leads back to NoUpdate.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken
        }
    }
}
