/*
 * Shows a controller's new CA certificate so the user can decide whether to trust it, and stores
 * the certificate when accepted. The constructor copies what it needs from LoginData. When the
 * step is for switching controllers, the action is only flagged. Otherwise it shows the
 * certificate subject and SHA-256 fingerprint, read through the OpenSSL shim.
 */
using System;
using System.Text.RegularExpressions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Openssl;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class TrustCertificateLoginHandler : LoginHandler<TrustCertificateAction>
    {
        private readonly ISecureStorage _secureStorage;
        private readonly bool _switchingController;
        private readonly string _certificate;
        private readonly Uri _controllerUrl;

        public TrustCertificateLoginHandler(IActionCenterProvider actionCenter, ISecureStorage secureStorage, LoginData loginData)
            : base(actionCenter)
        {
            _secureStorage = secureStorage;
            _switchingController = loginData.SwitchingController;
            _certificate = loginData.NewCertificate;
            _controllerUrl = loginData.ControllerUrl.Url;
        }

        protected override void DefaultActionData(TrustCertificateAction action)
        {
            action.ControllerUrl = _controllerUrl;

            if (_switchingController)
            {
                action.SwitchController = true;
            }
            else
            {
                var name = RetrieveCertificateInfo(_certificate, CertificateInfoType.Subject);
                action.CertificateName = name;

                var fingerPrint = RetrieveCertificateInfo(_certificate, CertificateInfoType.FingerprintSha256);
                // Lowercases the hex and puts a colon after every pair except the last, e.g.
                // "AB12CD" becomes "ab:12:cd".
                var formattedFingerPrint = Regex.Replace(fingerPrint.ToLower(), "(..(?!$))", "$1:");
                action.CertificateFingerprint = formattedFingerPrint;
            }
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // allowAutoLogin is ignored; auto login is offered whenever a certificate was
            // supplied.
            return _certificate != null;
        }

        protected override string AutoLoginText(TrustCertificateAction action)
        {
            // CertificateName is set only when not switching controllers; otherwise it is null and
            // formats as an empty string.
            return string.Format(DisplayMessages.AutoLoginCertificateStatusMessage, action.CertificateName);
        }

        protected override void RemoveErrorMessages(TrustCertificateAction action)
        {
        }

        protected override void HandleInput(TrustCertificateAction action)
        {
            if (action.GotoControllerUrl)
            {
                Finish(LoginState.ControllerUrl);
            }
            else if (action.TrustCertificate)
            {
                Log.Info("Certificate accepted. Storing it.");
                // Keyed by the host of the controller URL alone, without scheme or port, and
                // followed by the identity provider step.
                _secureStorage.StoreCaCertificate(action.ControllerUrl.Host, _certificate);
                Finish(LoginState.IdentityProvider);
            }
            else
            {
                // Neither option was chosen, so the same screen returns with an error.
                action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateNotAcceptedError);
                RequestNewInput(action, false);
            }
        }

        protected override void HandleCancel(TrustCertificateAction action)
        {
            Finish(LoginState.ControllerUrl);
        }

        public static string RetrieveCertificateInfo(string caCert, CertificateInfoType type)
        {
            // The enum value is passed as its integer to the native function, and its string
            // result is returned unchanged.
            return OpenSslWrapper.shim_get_certificate_info(caCert, (int)type);
        }
    }
}
