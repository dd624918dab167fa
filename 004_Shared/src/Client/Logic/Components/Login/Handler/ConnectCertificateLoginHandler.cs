/*
 * Lists the authentication certificates held in secure storage, preselects one for the certificate
 * form, and on submit logs in to the controller with the chosen certificate. CheckPrerequisites
 * fills the certificate list that DefaultActionData later reads, so the check has to run first. A
 * successful login stores the provider as the selected one and ends in the LoggingIn state. A
 * first sign-in that needs OTP onboarding fetches a seed and moves to the OnBoardingOtp state. Any
 * controller error is shown on the form and new input is requested.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        /// <summary>
        /// Holds the chosen certificate and the remember flag, and is the provider saved as the
        /// selected one after a login.
        /// </summary>
        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;

        // results
        private List<SecureCertificate> _certificates;

        /// <summary>
        /// When CheckPrerequisites fails, LoginLogic switches to the handler for this state, which
        /// returns the user to identity provider selection.
        /// </summary>
        public override LoginState StateToFixPrerequisites => LoginState.IdentityProvider;

        public ConnectCertificateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi, CertificateProvider provider, ISettingsManager settingsManager, ISecureStorage secureStorage
            , LoginData loginData) :
            base(actionCenter, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _provider = provider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // A service always auto-logs in; otherwise both the caller's permission and a
            // remembered provider are needed, as for the credentials handler.
            return _settingsManager.IsService || (allowAutoLogin && _provider.RememberMe());
        }

        /// <summary>
        /// A selected certificate with a name puts that name into the status text. A missing
        /// selection or an empty name falls back to the text without a name.
        /// </summary>
        protected override string AutoLoginText(CertificateLoginAction action)
        {
            return !string.IsNullOrEmpty(action.SelectedCertificate?.Name)
                ? string.Format(DisplayMessages.AutoLoginCertificateStatusMessage, action.SelectedCertificate.Name)
                : DisplayMessages.AutoLoginCertificateNonameStatusMessage;
        }

        public override void CheckPrerequisites()
        {
            try
            {
                // The list is kept in a field for DefaultActionData. If it comes back empty, the
                // check fails with the not-found message.
                _certificates = _secureStorage.FetchAuthenticationCertificates();

                if (_certificates.Count == 0)
                {
                    throw new ErrorMessageException(DisplayMessages.CertificateNotFound, false);
                }

                // Only the ErrorMessageException thrown above leaves this block unchanged. A
                // NotImplementedException from the storage call is turned into the not-supported
                // message below.
                Log.Info("Certificates found in the system: " + _certificates.ToArrayString());
            }
            catch (NotImplementedException) {
                throw new ErrorMessageException(DisplayMessages.CertificateNotSupported, false);
            }
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            action.Certificates = _certificates;
            // The certificate the provider already holds is preferred and matched by name. The
            // name saved in settings is only tried when that finds nothing. If neither matches,
            // SelectedCertificate stays null.
            var selectedCert = _certificates.Find(cert => cert.Name == _provider.SecureCertificate?.Name);
            action.SelectedCertificate = selectedCert;
            
            var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
            if (action.SelectedCertificate == null && !string.IsNullOrEmpty(preferredCertificate))
            {
                action.SelectedCertificate = _certificates.Find(cert => cert.Name == preferredCertificate);
            }
            
            action.ControllerUrl = LoginData.ControllerUrl.Url;
            action.IdentityProviderName = _provider?.DisplayName;
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
            Finish(LoginState.IdentityProvider);
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            // A null selection does not clear the provider, so an earlier certificate on the
            // provider is reused. Only when both are null is the user asked again.
            var cert = action.SelectedCertificate;
            
            if (cert != null)
            {
                _provider.SecureCertificate = cert;
            }
            
            if (_provider.SecureCertificate == null)
            {
                Log.Info("No authentication certificate found.");
                action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
                RequestNewInput(action);
                return;
            }

            try
            {
                // After a successful login the provider is stored as selected, even in service
                // mode. No client certificate is stored here, unlike the credentials handler.
                Login();
                SelectedProviderExtensions.SetSelectedProvider(_settingsManager, _provider);
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                // this exception implies that at the first time sigining in with a local user, 
                // signin is successfull. But otp is required. Thus do:
                // - get otp message from exception
                // - get otp seed
                // - store selected provider
                // - change state to onboarding
                
                LoginData.OnBoardingOtpMessage = e.OtpMessage;

                // The provider is stored before the seed is fetched, so it stays selected even if
                // fetching the seed fails.
                SelectedProviderExtensions.SetSelectedProvider(_settingsManager, _provider);

                try
                {
                    // If fetching the seed fails, the error appears on the form and new input is
                    // requested, although the controller login itself succeeded.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                    Finish(LoginState.OnBoardingOtp);
                    return;
                }
                catch (ErrorMessageException errorMessageException)
                {
                    // The certificate form has one message slot, so the global error is preferred
                    // and the local error is used only when there is no global one.
                    action.ErrorMessage = errorMessageException.UiError.IfGlobalOtherwiseLocalError();
                    RequestNewInput(action);
                }
            }
            catch (ErrorMessageException errorMessageException)
            {
                action.ErrorMessage = errorMessageException.UiError.IfGlobalOtherwiseLocalError();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Left empty, so an earlier ErrorMessage stays on the action here.
        /// </summary>
        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }
    }
}
