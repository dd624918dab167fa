/*
 * Runs the client's login against a controller. SetNewController must run first to fix the
 * controller URL and its CA certificate. Login then fetches claims, entitlement tokens and the VPN
 * certificate, in that order. The instance keeps the current URL, identity provider and device
 * info as shared state: IsOperationValid checks it before later calls, CleanUp clears it, and
 * on-boarding OTP validation reuses what the last Login stored. Lower-level failures from
 * ControllerApi are logged and mostly rethrown as ErrorMessageException with a display message,
 * and a failed Login clears any login tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi : IControllerLoginApi
    {
        /// <summary>
        /// Set by SetNewController; null before that and after CleanUp, which makes
        /// IsOperationValid throw.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by Login from LoginData; ValidateOnBoardingOtp and InitializeOnBoardingOtpSeed read
        /// it afterwards together with _deviceInfo.
        /// </summary>
        private IdentityProvider _identityProvider;
        private DeviceInfo _deviceInfo;

        private readonly ControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;

        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider,
            ISecureStorage secureStorage, ITokenProvider tokenProvider)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// Nulls the session state, so every guarded method throws until SetNewController and Login
        /// run again; the ControllerApi state is cleared as well.
        /// </summary>
        public void CleanUp()
        {
            _controllerUrl = null;
            _identityProvider = null;
            _deviceInfo = null;

            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Sets the claims token and authorization data to null and has the certificate provider
        /// clear its login tokens; Login calls this on each failure it handles.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// With checkAll false only the controller URL is required, which is enough for Login
        /// because it sets the rest itself; with checkAll true the provider and device info must
        /// also be set. Logs which value is missing and throws InvalidOperationException with no
        /// message.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without settings controller Url");
                throw new InvalidOperationException();
            }
            
            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without settings identity provider");
                throw new InvalidOperationException();
            }

            if (_deviceInfo == null)
            {
                Log.Error("Login called without settings device info");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The URL is stored before the controller is contacted, so it stays set even when the
        /// certificate step throws. On success newCertificate holds the CA certificate fetched for
        /// this controller; it is null when retrieval returned none or when the fallback to the
        /// next CA was taken.
        /// </summary>
        public void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            _controllerUrl = controllerUrl;
            Log.Debug(string.Format("[SetControllerUrl: hostInfo '{0}']", controllerUrl));

            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(
                        controllerUrl, _controllerApi.CoreApi, _secureStorage);

                try
                {
                    // When retrieval produced no new certificate, the already known CA certificate
                    // is used to initialize the core API.
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // The current CA was rejected, so the code falls back to the next CA
                    // certificate, and the user gets the invalid-certificate message if none can
                    // be migrated. Exceptions raised here are still handled by the outer catch
                    // clauses.
                    newCertificate = null;
                    if (!_controllerApi.MigrateNextCaCertificate(controllerUrl))
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
                    }
                }
            }
            catch (ApiVersionIncompatibleException exception)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {exception.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException exception)
            {
                // Reached for certificate errors raised outside the inner Initialize call,
                // including one thrown by MigrateNextCaCertificate.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
            }
            catch (HttpNotFoundException)
            {
                // A 404 is read as the URL not pointing at a controller. This clause comes before
                // the general HttpException clause, so it takes precedence.
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval has been rejected with 404.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException exception)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {exception.Message}");
                // For connection failures the raw IOException message is shown to the user.
                throw new ErrorMessageException(exception.Message);
            }
        }

        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is checked here, because the provider and device info are assigned on
            // the next lines.
            IsOperationValid();

            _identityProvider = loginData.IdentityProvider;
            _deviceInfo = loginData.DeviceInfo;
            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                // The first step that fails stops the rest. The last two steps call
                // IsOperationValid(true), which the assignments above satisfy.
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();

                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ErrorMessageException)
            {
                // The step methods have already turned their errors into display messages, so only
                // the tokens are cleared before rethrowing.
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException exception)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {exception.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (HttpSeeOtherException exception)
            {
                // The identity provider receives the redirect location before the exception goes
                // up to the caller.
                Log.Info("Redirection to an external identity provider is received. URL: " + exception.Location);
                _identityProvider.SeeOther(exception.Location);
                CleanLoginTokens();
                throw;
            }
            catch (OnBoardingOtpException)
            {
                // Propagated unchanged; the provider and device info stay set, so a later
                // ValidateOnBoardingOtp call can use them.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException exception)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {exception.Message}");
                CleanLoginTokens();
                // Certificate errors can arrive here from LoginController, for example when no
                // next CA could be migrated.
                throw new ErrorMessageException(exception.Message);
            }
        }

        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProviderName);

            // Existing certificate-provider login tokens are cleared before the claims request is
            // sent.
            _certificateProvider.CleanLoginTokens();

            try
            {
                var response = _controllerApi.UpdateClaimsToken(loginData.DeviceInfo, loginData.IdentityProvider);
                // A password warning from the controller is queued for the caller as a consumable;
                // the list is created on first use.
                if (response.PasswordWarning != null)
                {
                    if (loginData.Consumables == null)
                    {
                        loginData.Consumables = new List<IConsumable>();
                    }
                    loginData.Consumables.Add(new PasswordWarningConsumable(
                        response.PasswordWarning.Message, response.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                // On a rejected CA the code migrates to the next CA and repeats the claims request
                // once; without a next CA the original exception is rethrown. Exceptions from the
                // retry leave this method unconverted, because sibling catch clauses do not handle
                // exceptions thrown inside a catch block.
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl))
                {
                    throw;
                }
                var retryResponse = _controllerApi.UpdateClaimsToken(loginData.DeviceInfo, loginData.IdentityProvider);
                if (retryResponse.PasswordWarning != null)
                {
                    loginData.Consumables = loginData.Consumables ?? new List<IConsumable>();
                    loginData.Consumables.Add(new PasswordWarningConsumable(
                        retryResponse.PasswordWarning.Message, retryResponse.PasswordWarning.Expires));
                }
            }
            catch (HttpSeeOtherException)
            {
                // Rethrown as is so Login can forward the redirect. Because it is listed first,
                // the HttpException clause below never wraps it.
                throw;
            }
            catch (HttpNotAcceptableException exception)
            {
                // HTTP 406 is mapped to an API-version mismatch, which Login reports as
                // ApiIncompatibleError.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (IOException exception)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // A 401 on the claims request means the credentials were rejected; the text
                // supplied by the caller is both logged and shown.
                Log.Warn($"Authentication to '{_controllerUrl}' failed on first login.");
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed, true);
            }
            catch (HttpPreconditionFailedException exception)
            {
                // A 412 carries a JSON error body. If it asks for an OTP, an
                // OnBoardingOtpException with the controller's OTP message goes up; otherwise the
                // controller's message is only logged and the user sees OnBoardingFailedError.
                var errorContract = Serializer.ToObject<OnBoardingRestErrorContract>(exception.Body);
                if (errorContract.OtpRequired)
                {
                    throw new OnBoardingOtpException()
                    {
                        OtpMessage = errorContract.OtpMessage
                    };
                }
                else
                {
                    Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + errorContract.Message);
                    throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
                }
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                // Any other HTTP status becomes a generic internal error for the user, with the
                // status and details kept in the log.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException exception)
            {
                throw new ErrorMessageException(exception.Message);
            }
            catch (ArgumentException exception)
            {
                // Argument errors are shown with the exception text appended in parentheses after
                // the contact-your-administrator message.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + exception.Message + ")", true);
            }
        }

        public void RetrieveEntitlementToken(LoginData loginData)
        {
            // Requires the URL, provider and device info. The method is public, so it can also be
            // called outside Login.
            IsOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");

                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                // An empty token list counts as a login failure with NoEntitlementToken; with at
                // least one token, any message of the day is queued for the caller.
                if (authorizationData.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    ParseMotd(loginData, authorizationData);
                }
                else
                {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
                }
            }
            catch (IOException exception)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed. Reason: {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpLicenseException)
            {
                // The license-limit case is matched before the general HttpException clause, so it
                // gets its own message.
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException exception)
            {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
        }

        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            // A null or empty message of the day adds nothing; otherwise a MotdConsumable is
            // appended, creating the list if needed.
            if (!String.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                if (loginData.Consumables == null)
                {
                    loginData.Consumables = new List<IConsumable>();
                }
                loginData.Consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }
        }

        private void UpdateVpnToken()
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Updating vpn certificate.");

                // A false result becomes the generic LoginFailed message; IO and HTTP errors are
                // passed on with their own text.
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retreived during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException exception)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed. Reason: {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpException exception)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                throw new ErrorMessageException(exception.Message);
            }
        }

        public void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled)
        {
            IsOperationValid(true);

            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For a push seed that asks for the password, the stored credential password is
                // sent instead of the given OTP, but only when the provider is a
                // CredentialProvider.
                if ((seed as PushOtp)?.SendPassword == true && _identityProvider is CredentialProvider)
                {
                    otp = (_identityProvider as CredentialProvider).Credentials.Password;
                }

                // Only a RADIUS challenge supplies a state id and only timeout seeds supply a
                // timeout; other seeds pass null and 0.
                var stateId = (seed as RadiusChallenge)?.State;
                var response = _controllerApi.CoreApi.OnBoardWithOtp(_identityProvider, _deviceInfo, otp, stateId, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);

                // The key includes the device id. It is null when the provider yields no basic
                // key.
                var onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, _identityProvider, _deviceInfo, true);
                // Example: if canceled is true and the key exists, only the cookie is stored for a
                // later login. If the key is null, the response goes through normal
                // post-authentication even when canceled is true.
                if (canceled && onBoardingCookieKey != null)
                {
                    // store the cookie for another login later, but otherwise discard all tokens
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, response.OnBoardingCookie);
                }
                else
                {
                    Log.Info("Successfully on-boarded with OTP.");
                    _controllerApi.HandlePostAuthentication(response, onBoardingCookieKey);
                }
            }
            catch (IOException exception)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + exception.Message);
                throw new ErrorMessageException(exception.Message);
            }
            catch (HttpException exception) when (!(exception is HttpPreconditionFailedException))
            {
                // A 412 is excluded by the filter and propagates unchanged. For a 401 the body is
                // parsed as a controller error contract to supply detail text.
                string details = null;
                if (exception.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var errorContract = Serializer.ToObject<ControllerErrorContract>(exception.Body);
                    details = errorContract.Message;
                }

                // re-initialize
                var stateId = (seed as RadiusChallenge)?.State;
                // When a RADIUS state id is present, a 401 or 500 raises
                // RadiusReinitializeException instead of a display error.
                if (!string.IsNullOrEmpty(stateId) && (exception.StatusCode == HttpStatusCode.Unauthorized || exception.StatusCode == HttpStatusCode.InternalServerError))
                {
                    throw new RadiusReinitializeException(exception, details);
                }

                Log.Error($"Request to controller during on-boarding OTP authentication has been rejected. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                // Example: a FIDO2 seed with an invalid-input status gives
                // AdditionalAuthenticationFailed, while a status that is not an input error gives
                // InternalError for any seed.
                bool isInputError = HttpResponseCode.IsHttpErrorInvalidInput(exception.StatusCode);
                string message = ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, isInputError);
                throw new ErrorMessageException(message, details, isInputError);
            }
            catch (ArgumentException exception)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + exception.Message + ")", true);
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // No IsOperationValid check here; it uses whatever URL, device info and provider are
            // currently stored.
            return _controllerApi.InitializeOnBoardingOtpSeed(_controllerUrl, _deviceInfo, _identityProvider);
        }

        public List<IdentityProvider> GetProviders()
        {
            try
            {
                // A 404 maps to NotAController and other HTTP errors to InternalError; all other
                // exception types pass through untranslated.
                var providerNames = _controllerApi.RetrieveProviderNames(_controllerUrl);
                Log.Info("Provider names: " + providerNames.Select(name => name.Name).ToArrayString());
                return providerNames;
            }
            catch (HttpNotFoundException)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with 404.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval. Reason: (HTTP {exception.StatusCode}) {exception.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Delegates straight to ControllerApi, with no guard and no error translation.
        /// </summary>
        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return _controllerApi.FetchIdentityProviderById(id);
        }

        public IdentityProvider FetchIdentityProviderByName(string name)
        {
            return _controllerApi.FetchIdentityProviderByName(name);
        }

        public void StoreClientCertificate()
        {
            // Uses the current controller URL, which is null before SetNewController and after
            // CleanUp.
            _certificateProvider.StoreClientCertificate(_controllerUrl);
        }

        public void RemoveClientCertificate()
        {
            _certificateProvider.RemoveClientCertificate(_controllerUrl);
        }
    }
}
