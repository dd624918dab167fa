/*
 * Drives the controller-address step of the login flow. It pre-fills the input from a provided
 * address or the saved one, then on input validates the address, connects to the controller and
 * decides whether to trust its certificate. DefaultActionData loads the address and any SPA
 * configuration from settings and secure storage into _spa and _gotFullUrl, and HandleInput reads
 * those fields back when it builds the ControllerUrl and judges whether a pinned certificate may
 * be stored without asking. A successful round saves the address and SPA configuration and
 * finishes with TrustCertificate or IdentityProvider; invalid input, a failed connection or a
 * fingerprint mismatch set an error and request new input instead.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ControllerUrlLoginHandler : LoginHandler<ControllerUrlAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        /// <summary>
        /// Shared with the other login steps; this handler writes the controller, URL-config data
        /// and certificate hand-over into it.
        /// </summary>
        private readonly LoginData _loginData;
        private readonly string _providedControllerUrl;

        /// <summary>
        /// Only assigned in DefaultActionData when no address was provided; while null, HandleInput
        /// treats the setup as clean when deciding about certificate trust.
        /// </summary>
        private Uri _storedControllerUrl;
        private SpaConfig _spa;
        /// <summary>
        /// True when the saved address carries its own URL config or a one-time CA fingerprint was
        /// consumed; it suppresses the shortened key suffix and allows a matching certificate to be
        /// trusted without a prompt.
        /// </summary>
        private bool _gotFullUrl;

        public ControllerUrlLoginHandler(
            IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData, 
            string providedControllerUrl)
            : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _loginData = loginData;
            _providedControllerUrl = providedControllerUrl;
        }

        /// <summary>
        /// A provided address always wins over the saved one and is shown as given, while a saved
        /// address is shown in its user-friendly form.
        /// </summary>
        protected override void DefaultActionData(ControllerUrlAction action)
        {
            // Configure controller to use
            if (!string.IsNullOrEmpty(_providedControllerUrl))
            {
                action.ControllerUrlDisplayString = _providedControllerUrl;
                string spaConfig;
                // The config part is discarded here; HandleInput normalizes the same display
                // string again and parses any embedded config there.
                action.ControllerUrl = UrlFormatter.NormalizedControllerUrl(action.ControllerUrlDisplayString, out spaConfig);
            }
            else
            {
                _storedControllerUrl = _settingsManager.ControllerUrl;
                // A saved address that already holds a URL config counts as a full URL, so no key
                // placeholder is appended below.
                if (HasConfig(_storedControllerUrl))
                {
                    _gotFullUrl = true;
                }
                action.ControllerUrl = _storedControllerUrl;
                action.ControllerUrlDisplayString = UrlFormatter.UserifyControllerUrl(action.ControllerUrl);
            }
            // Any address being shown can also be cleared by the user.
            if (action.ControllerUrl != null)
            {
                // Displaying the controller URL, so allow the user to clear it
                action.HasSavedUrl = true;
            }

            // The SPA configuration in secure storage belongs to the saved address only, so a
            // provided address or no address skips loading it.
            if (!string.IsNullOrEmpty(_providedControllerUrl) || action.ControllerUrl == null)
            {
                return;
            }

            // Configure controller SPA config to use
            var spaConfigFromStorage = _secureStorage.GetSpaConfig();
            if (string.IsNullOrEmpty(spaConfigFromStorage))
            {
                return;
            }

            Log.Info("Received a SPA config from storage. Parsing..");

            // The current format is tried first; null means the stored text is not in that format.
            _spa = SpaUtil.ParseSpa(spaConfigFromStorage);
            if (_spa == null)
            {
                Log.Info("Trying to parse old style config.");
                // Falls back to the older URL-config format and keeps only its SPA part.
                _spa = UrlFormatter.ParseUrlConfig(spaConfigFromStorage)?.Spa;
                if (_spa != null)
                {
                    // Migrate old config
                    Log.Info("Migrating to new SPA config.");
                    // Re-stores the config in the current format so the next load succeeds on the
                    // first parse.
                    SpaUtil.StoreSpa(_secureStorage, _spa);
                }
            }

            if (!_gotFullUrl && _spa != null && action.ControllerUrl != null) {
                // Appends "/", the left part of the SPA key and "..." so the user can see which
                // configuration is in use without the whole key; IsPlaceHolder recognises this
                // tail when it comes back as input.
                action.ControllerUrlDisplayString += "/" + _spa.Key.GetLeftSpaPart() + "...";
            }
        }

        protected override string AutoLoginText(ControllerUrlAction action)
        {
            // The display string is passed through UserifyControllerUrl again before it is put
            // into the status message.
            return string.Format(DisplayMessages.AutoLoginControllerUrlStatusMessage, action.ControllerUrlDisplayString.UserifyControllerUrl());
        }

        /// <summary>
        /// Decided from the saved or provided address alone.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Cannot auto login if no controller url has been stored
            return _settingsManager.ControllerUrl != null || !String.IsNullOrEmpty(_providedControllerUrl);
        }

        protected override void RemoveErrorMessages(ControllerUrlAction action)
        {
            // Only the controller-specific message is cleared here; the base class clears the
            // general error.
            action.ControllerErrorMessage = null;
        }

        protected override void HandleInput(ControllerUrlAction action)
        {
            // Clear controller configuration
            if (action.ClearControllerUrl)
            {
                // Clearing wipes the saved address, SPA configuration, selected provider and login
                // data, then asks again without contacting any controller.
                RemoveSpaKeyAndUrlFromUi(action);
                RequestNewInput(action);
                return;
            }

            string spaConfiguration;
            // spaConfiguration receives any config part embedded in the typed address; url is null
            // when the text cannot be normalized.
            var url = UrlFormatter.NormalizedControllerUrl(action.ControllerUrlDisplayString, out spaConfiguration);
            if (url == null)
            {
                var invalidUrlMessage = DisplayMessages.InvalidControllerUrl;
                // A bare IPv6 address without brackets fails normalization, but CheckHostName
                // still recognises it, so the message gets a hint about the missing brackets.
                if (Uri.CheckHostName(action.ControllerUrlDisplayString) == UriHostNameType.IPv6) {
                    invalidUrlMessage += " " + DisplayMessages.MissingIpV6Brackets;
                }
                action.ControllerErrorMessage = new ErrorMessage(invalidUrlMessage);
                RequestNewInput(action);
                return;
            }

            // Set CA fingerprint from single use controller SPA token
            if (!string.IsNullOrEmpty(ActionCenter.OneTimeCaFingerprint))
            {
                action.CaFingerprint = ActionCenter.OneTimeCaFingerprint;
                // The one-time fingerprint is cleared after copying so it applies to this attempt
                // only, and it counts as a full URL for the trust decision below.
                ActionCenter.OneTimeCaFingerprint = null;
                _gotFullUrl = true;
            }

            // Check if config comes from URL scheme
            if (!string.IsNullOrEmpty(spaConfiguration) && !IsPlaceHolder(spaConfiguration))
            {
                Log.Info("Received a new URL config from user. Parsing..");
                var urlConfigurationContract = UrlFormatter.ParseUrlConfig(spaConfiguration);
                if (urlConfigurationContract != null)
                {
                    // Use SPA key from URL configuration
                    _spa = urlConfigurationContract.Spa;
                    // A config from the typed address replaces both the SPA configuration loaded
                    // from storage and any fingerprint set above.
                    _loginData.FromUrlConfig(urlConfigurationContract);
                    // Use fingerprint from URL configuration
                    action.CaFingerprint = urlConfigurationContract.CaFingerprint;
                }
            }

            Log.Info($"Setting controller URL to '{url}'.");
            // Without any SPA configuration the built-in one is used.
            var controllerUrl = new ControllerUrl(url, _spa ?? SpaConfig.BuiltIn());
            string certificate;
            try
            {
                // certificate is whatever SetNewController returns; when it is null, both
                // certificate checks below are skipped.
                _controllerLoginApi.SetNewController(controllerUrl, out certificate);
            }
            catch (ErrorMessageException e)
            {
                // The exception carries a general and a field-level error, shown in separate
                // places.
                action.ErrorMessage = e.UiError.GlobalError;
                action.ControllerErrorMessage = e.UiError.LocalError;
                RequestNewInput(action);
                return;
            }

            // The address is saved to settings, the action center and the login data before the
            // certificate is checked.
            _settingsManager.ControllerUrl = url;
            ActionCenter.ControllerUrl = url;
            _loginData.ControllerUrl = controllerUrl;

            // Save config for easier switching
            if (_spa != null)
            {
                SpaUtil.StoreSpa(_secureStorage, _spa);
            }
            else
            {
                // Clearing keeps DefaultActionData from reloading a configuration that belonged to
                // an earlier controller.
                _secureStorage.ClearSpaConfig();
            }

            // Reset here and only set again on the path that prompts the user to trust the
            // certificate.
            _loginData.SwitchingController = false;

            if (certificate != null && !string.IsNullOrEmpty(action.CaFingerprint))
            {
                // The SHA-256 fingerprint of the returned certificate is compared with the pinned
                // value as an exact string.
                var calculatedCertificateFingerprint = TrustCertificateLoginHandler.RetrieveCertificateInfo(certificate, CertificateInfoType.FingerprintSha256);
                if (calculatedCertificateFingerprint == action.CaFingerprint)
                {
                    Log.Info("The certificate provided by the controller matches the CA fingerprint in the URL. ");
                    // A setup counts as clean in service mode, when no address was saved before,
                    // or with a full URL or one-time fingerprint.
                    if (_settingsManager.IsService || _storedControllerUrl == null || _gotFullUrl)
                    {
                        Log.Info("It's a clean setup. Trusting the CA certificate provided from the controller.");
                        // The certificate is stored under the controller's host, and nulling it
                        // sends the final check straight to IdentityProvider.
                        _secureStorage.StoreCaCertificate(url.Host, certificate);
                        // We don't need to use that certificate again, because we trust it
                        certificate = null;
                    }
                    else
                    {
                        // Let the user verify the certificate via an UI dialog
                        Log.Info("It's not a clean setup. For security reasons, user will be prompted certificate trust.");
                        // Otherwise the certificate is handed to the trust step with the login
                        // data marked as switching controller.
                        _loginData.NewCertificate = certificate;
                        _loginData.SwitchingController = true;
                        Finish(LoginState.TrustCertificate);
                        return;
                    }
                }
                else
                {
                    Log.Warn("The certificate provided by the controller does not match the CA fingerprint in the URL. Expected: '" + action.CaFingerprint + "', Received: '" + calculatedCertificateFingerprint + "'");
                    // A mismatch rejects the controller and asks for input again.
                    action.ControllerErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificateError);
                    RequestNewInput(action);
                    return;
                }
            }

            // A certificate that was not pinned above goes to the trust step unless secure storage
            // already verifies it; a null or verified certificate moves on to provider selection.
            if (certificate != null && !_secureStorage.VerifyCertificate(certificate))
            {
                _loginData.NewCertificate = certificate;
                Finish(LoginState.TrustCertificate);
            }
            else
            {
                Log.Info("Certificate is already trusted. Moving on..");
                Finish(LoginState.IdentityProvider);
            }
        }

        private static bool IsPlaceHolder(string spaConfig) {
            // Matches exactly seven characters ending in "...", for example "abcd...", the form of
            // the tail DefaultActionData appends when the key part has four characters.
            return spaConfig.Length == 4 + "...".Length && spaConfig.EndsWith("...");
        }

        private static bool HasConfig(Uri controllerUrl)
        {
            // True when the address carries a URL-config part.
            return !string.IsNullOrEmpty(controllerUrl.GetUrlConfig());
        }

        /// <summary>
        /// Resets both the UI fields and the persisted state; ClearControllerUrl is reset so the
        /// next input is not taken as another clear request.
        /// </summary>
        private void RemoveSpaKeyAndUrlFromUi(ControllerUrlAction action)
        {
            _secureStorage.ClearSpaConfig();
            _spa = null;
            action.HasSavedUrl = false;
            action.ClearControllerUrl = false;
            action.CaFingerprint = null;
            _settingsManager.ControllerUrl = null;
            _settingsManager.SelectedProvider = null;
            ActionCenter.ControllerUrl = null;
            _loginData.Clear();
        }

        protected override void HandleCancel(ControllerUrlAction action)
        {
            // Cancelling restarts this same controller-address step.
            Finish(LoginState.ControllerUrl);
        }
    }
}
