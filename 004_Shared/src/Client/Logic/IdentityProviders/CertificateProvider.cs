using System;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A provider that signs in with an authentication certificate from the secure storage: the
    /// client proves it holds the certificate's key by signing.
    /// </summary>
    public class CertificateProvider : IdentityProvider, IRememberMe
    {
        private bool _rememberMe;

        public CertificateProvider(Guid id, string name, string displayName, bool isDefault)
            : base(id, name, displayName, isDefault)
        {
        }

        /// <summary>
        /// The chosen authentication certificate, or null before one is chosen.
        /// </summary>
        public SecureCertificate SecureCertificate { get; set; }

        internal override string Type => "Certificate";

        public bool RememberMe()
        {
            return _rememberMe;
        }

        public void SetRememberMe(bool rememberMe)
        {
            _rememberMe = rememberMe;
        }

        /// <summary>
        /// The provider and the certificate's thumbprint, or null before a certificate is chosen.
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return string.IsNullOrEmpty(SecureCertificate?.Id) ? null : $"{Name}-{SecureCertificate.Id}";
        }

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCertificateLoginHandler(actionCenter, controllerLoginApi, this, settingsManager, secureStorage, loginData);
        }

        /// <summary>
        /// The user is needed only while no certificate is chosen.
        /// </summary>
        public override bool RequireUiAction()
        {
            return SecureCertificate == null;
        }

        /// <summary>
        /// Proof of holding the certificate: the current UTC time (ISO 8601) signed with the
        /// certificate's key, with the signature and the certificate (DER) in base64. Throws
        /// CryptographicException when no certificate is chosen or it cannot sign.
        /// </summary>
        public SignedData CreateSignedData()
        {
            var certificate = SecureCertificate;
            if (certificate == null)
            {
                throw new CryptographicException("No authentication certificate is chosen.");
            }

            var data = DateTime.UtcNow.ToString("o");
            var signature = certificate.Sign(Encoding.UTF8.GetBytes(data));
            return new SignedData
            {
                Data = data,
                Signature = Convert.ToBase64String(signature),
                Certificate = Convert.ToBase64String(certificate.FetchDer())
            };
        }

        protected override void CopyProviderSettings(IdentityProvider other)
        {
            var provider = (CertificateProvider)other;
            _rememberMe = provider._rememberMe;
            SecureCertificate = provider.SecureCertificate ?? SecureCertificate;
        }
    }
}
