/*
 * Mediates between the client and the controller by wrapping ControllerCoreApi with secure
 * storage, the certificate provider, the token provider and the untrusted claims handler. A
 * sign-in runs UpdateClaimsToken, which looks up a stored on-boarding cookie, requests a claims
 * token and passes the response to HandlePostAuthentication. That step saves the new cookie and
 * claims token, refreshes the DNS and FIPS settings and starts the device claims update. The
 * entitlement, VPN certificate, OTP and password calls then read the claims token held by the
 * token provider, and the OTP and password calls replace it on success. MigrateNextCaCertificate
 * moves the core API and storage to the next stored CA certificate when the current one is
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Holds the DNS settings, FIPS flag and inactivity timeout from the latest authentication
    /// response, and raises events when the DNS settings or the FIPS flag change.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler, Interfaces.IControllerApi
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;
        public event DnsSettingsChanged OnDnsSettingsChanged;

        /// <summary>
        /// Delegates entirely to the core API, so ValidateOtp and ValidateEnterPassword refuse to
        /// run until the core API reports it is initialized.
        /// </summary>
        public bool IsInitialized => CoreApi.IsInitialized;
        public ControllerCoreApi CoreApi { get; }
        public bool FipsEnabled { get; private set; }
        public DnsSettings DnsSettings { get; private set; }
        public int InactivityTimeoutMinutes { get; private set; }

        public ControllerApi(
            ISecureStorage secureStorage,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            int connectionTimeout)
        {
            // The core API is built here with the connection timeout and belongs to this instance;
            // the other dependencies are passed in and only kept as references.
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        /// <summary>
        /// Resets the core API, the device claims handler, the DNS settings and the FIPS flag
        /// without raising OnDnsSettingsChanged or OnFipsEnabledChanged; InactivityTimeoutMinutes
        /// keeps its last value.
        /// </summary>
        public void CleanUp()
        {
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            DnsSettings = default;
            FipsEnabled = false;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            // Reads the CA certificate from the certificate provider on each call, so after
            // MigrateNextCaCertificate the fetcher is rebuilt with the newer CA.
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl)
        {
            // Passes the provider's current CA certificate, as ReinitializeFetcher does.
            return CoreApi.RetrieveProviderNames(controllerUrl, _certificateProvider.CaCertificate);
        }

        public IdentityProvider FetchIdentityProviderByName(string name)
        {
            return CoreApi.GetIdentityProviderByName(name);
        }

        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Obtains a fresh claims token for the provider and device, sending the current claims
        /// token and any stored on-boarding cookie. It then applies the response through
        /// HandlePostAuthentication and returns that method's result, which carries only a password
        /// warning, if any.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            var caCertificate = _certificateProvider.CaCertificate;

            // The key in the new format (last argument true); a null key means no cookie is looked
            // up here and HandlePostAuthentication will not store one either.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, deviceInfo, true);
            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // clean fallback, if no cookie we always fallback to an empty string so skip
                // the querying a second time with the empty fallback
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    // Falls back to the old-format key; a cookie found there is copied under the
                    // new key, while the old entry is left in storage.
                    var oldKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, deviceInfo, false);
                    onBoardingCookie = _secureStorage.FetchOnBoardingCookie(oldKey);
                    if (!string.IsNullOrEmpty(onBoardingCookie))
                    {
                        Log.Info($"Found on-boarding cookie with old format. Migrate to new format.");
                        _secureStorage.StoreOnBoardingCookie(onBoardingKey, onBoardingCookie);
                    }
                    else
                    {
                        Log.Info("No on-boarding cookie found.");
                        // Turns an empty stored value into null, so the core API receives either a
                        // real cookie or null.
                        onBoardingCookie = null;
                    }
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationResponse = CoreApi.GetClaimsToken(provider, deviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);

            var result = HandlePostAuthentication(authenticationResponse, onBoardingKey);
            // Runs only after post-authentication handling returns; an exception from the request
            // or from that handling leaves the provider's token in place.
            provider.DiscardToken();
            return result;
        }

        /// <summary>
        /// Requests entitlement tokens using the claims token and the untrusted claims token. The
        /// token provider is updated only when at least one token arrives; an empty result is still
        /// returned but leaves the previously stored AuthorizationData as it was.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");

            var authorizationData = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                foreach (var uiInfo in authorizationData.UiInfos)
                {
                    Log.Info($"Entitlements for '{uiInfo.SiteName}': " + string.Join(", ", uiInfo.Entitlements.Select(e => e.DisplayName)));
                }

                Log.Debug($"Raw entitlement tokens received: {authorizationData.Tokens.Count}");

                _tokenProvider.AuthorizationData = authorizationData;
            }

            return authorizationData;
        }

        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info("Retrieving VPN certificate.");

            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            // Stops early when there is no claims token or its distinguished name is empty,
            // marking the claims token as expired before returning false.
            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn("[InternalProcess: RetrieveVpnCertificate failed]");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Relies on UpdateVpnCertificate having checked the claims token, because it dereferences
        /// it without a null check. The certificate goes under the name from
        /// CreateCertificateStorageName: for example, distinguished name CN=a and host ctrl give
        /// CN=a@ctrl.
        /// </summary>
        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var controllerCertificateName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken, _secureStorage, controllerCertificateName);
        }

        /// <summary>
        /// Applies an authentication response in a fixed order: cookie, password warning, claims
        /// token, DNS and FIPS settings, inactivity timeout, then the device claims update. The
        /// script download callback of that update uses the claims token from this response.
        /// </summary>
        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse, string onBoardingKey)
        {
            var result = new PostAuthenticationResponse();

            // store new on-boarding cookie if needed
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                // A cookie is saved only when the response carries one and the caller supplied a
                // key, so a call with a null key drops any new cookie.
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            // handle password-warning
            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                result.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            // Expects the response to carry a claims token; a null one would fail here, before the
            // claims token is stored.
            Log.Info($"Authentication succeeded. Claims Token: [{authenticationResponse.ClaimsToken.Info}], On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                "Device Scripts: [" + authenticationResponse.DeviceScriptChecksums.ToArrayString() + "]");

            Log.Debug("Raw claims token received.");

            // store the claims token
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;

            // process DNS settings
            UpdateDnsSettings(authenticationResponse);
            // Both updates raise their events only when the value actually changes, and they run
            // after the new claims token has been stored.
            UpdateFipsSettings(authenticationResponse.FipsEnabled);

            // inactivity timeout may be 0
            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            // process centrally configured device claims
            _untrustedClaimsHandler.RunDeviceClaimsUpdate(
                authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken, scriptsToDownload));

            // Only PasswordWarning is ever set on the result; everything else from the response is
            // applied to this instance and its dependencies.
            return result;
        }

        /// <summary>
        /// Tries the next CA certificate stored for the controller host after the current one was
        /// rejected. If there is none, it clears any forced certificate update and returns false.
        /// Otherwise it reinitializes the core API, moves stored on-boarding entries from the old
        /// CA prefix to the new one, makes the new CA current and forces a VPN certificate refresh.
        /// </summary>
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");

            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (nextCaCertificate is null)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info($"No next CA certificate found.");
                return false;
            }

            CoreApi.Initialize(controllerUrl, nextCaCertificate);
            Log.Info($"Next CA certificate is in use. Migrating storage.");

            // Must be computed before CaCertificate is replaced below, because the previous prefix
            // comes from the certificate the provider still holds.
            var previousOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, previousOnBoardingPrefix, nextOnBoardingPrefix);

            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Returns true only for a non-null seed. Connection and HTTP failures are logged and give
        /// false with a null seed, while other exceptions propagate. The password is sent only for
        /// a CredentialProvider; for other providers null is sent.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            otpSeed = null;

            try
            {
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + e.Message); // message can be predefined for specific error types
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, this rethrows failures as ErrorMessageException: connection
        /// errors keep their message, and rejected requests become the generic internal error. The
        /// controllerUrl is used only in the log text.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(ControllerUrl controllerUrl, DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization has failed. Reason: " + e.Message); // message can be predefined for specific error types

                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Exchanges an OTP for a new claims token and stores it. Every failure surfaces as an
        /// exception: ErrorMessageException for display, or RadiusReinitializeException when
        /// info.State is set and the controller answered 401 or 500.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            if (info.SendPassword)
            {
                // When the password is sent as the OTP, it comes from the credential provider;
                // other provider types yield null.
                info.Otp = (identityProvider as CredentialProvider)?.Credentials.Password;
            }

            try
            {
                var claimsToken = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // The flag is read only after the request returns; a token obtained after
                // cancellation is discarded, and the stored claims token stays unchanged.
                if (canceled)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + " but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    // saves new claim token
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return;
                }

                // A null token without an HTTP or connection error is reported as an internal
                // error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);

                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string controllerErrorMessage = null;

                // Only a 401 body is parsed as a controller error, and its message is passed on;
                // for other statuses controllerErrorMessage stays null.
                if (e.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ControllerErrorContract errorContract = Serializer.ToObject<ControllerErrorContract>(e.Body);
                    controllerErrorMessage = errorContract.Message;
                }

                if (info.State != null && (e.StatusCode == HttpStatusCode.Unauthorized || e.StatusCode == HttpStatusCode.InternalServerError))
                {
                    // Thrown before the rejection is logged, carrying the original exception and
                    // any controller message.
                    throw new RadiusReinitializeException(e, controllerErrorMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                var isInputError = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // The displayed message depends on whether push or FIDO2 was used and whether the
                // status counts as invalid input; that input-error flag is also passed on with the
                // exception.
                var errorMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isInputError);

                throw new ErrorMessageException(errorMessage, controllerErrorMessage, isInputError);
            }
        }

        /// <summary>
        /// Password counterpart of ValidateOtp that reports failure through errorMessage and a
        /// false return instead of throwing. Invalid-input HTTP statuses map to InvalidPassword,
        /// other HTTP errors and a null token map to InternalError, and connection errors keep
        /// their own message.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");

            errorMessage = null;
            // password part of the client authentication has initialized the controller
            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    // saves new claim token
                    Log.Info("Successfully got a new claims token with Password for " + info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during Password authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                errorMessage = new ErrorMessage(HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode) ? DisplayMessages.InvalidPassword : DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);

                errorMessage = new ErrorMessage(e.Message);
            }
            return false;
        }

        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            // Built from the response each time. DnsSettings is replaced and OnDnsSettingsChanged
            // raised only when the new value is not equal to the current one, so an unchanged
            // response triggers nothing.
            var dnsSettings = new DnsSettings(authenticationResponse.DnsServers,
                                              authenticationResponse.DnsSearchDomains,
                                              authenticationResponse.BlockLocalDnsRequests);

            if (!DnsSettings.Equals(dnsSettings)) {
                DnsSettings = dnsSettings;
                OnDnsSettingsChanged?.Invoke();
            }
        }

        private void UpdateFipsSettings(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());
            if (FipsEnabled != fipsEnabled)
            {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }
    }
}
