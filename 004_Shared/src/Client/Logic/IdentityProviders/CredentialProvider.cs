using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A provider that signs in with a user name and password. The credentials are kept for the
    /// session, since every claims token renewal presents them again.
    /// </summary>
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        private bool _rememberMe;

        public CredentialProvider(Guid id, string name, string displayName, bool isDefault)
            : base(id, name, displayName, isDefault)
        {
        }

        public Credentials Credentials { get; set; }

        internal override string Type => "Credentials";

        public bool RememberMe()
        {
            return _rememberMe;
        }

        public void SetRememberMe(bool rememberMe)
        {
            _rememberMe = rememberMe;
        }

        /// <summary>
        /// The provider and the user name, or null before a user name is known.
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return string.IsNullOrEmpty(Credentials?.Username) ? null : $"{Name}-{Credentials.Username}";
        }

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCredentialsLoginHandler(actionCenter, controllerLoginApi, secureStorage, settingsManager, loginData, this);
        }

        /// <summary>
        /// The user is needed only while no password is held.
        /// </summary>
        public override bool RequireUiAction()
        {
            return string.IsNullOrEmpty(Credentials?.Password);
        }

        protected override void CopyProviderSettings(IdentityProvider other)
        {
            var provider = (CredentialProvider)other;
            _rememberMe = provider._rememberMe;
            Credentials = provider.Credentials ?? Credentials;
        }
    }
}
