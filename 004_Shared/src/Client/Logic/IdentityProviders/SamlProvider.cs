using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// A provider that signs in at an external identity provider in the browser. The controller
    /// redirects there (see Location); the SAML response that comes back is the token for one
    /// sign-in.
    /// </summary>
    public class SamlProvider : IdentityProvider
    {
        private string _token;

        public SamlProvider(Guid id, string name, string displayName, bool isDefault)
            : base(id, name, displayName, isDefault)
        {
        }

        /// <summary>
        /// Raised when a SAML response has been assigned to Token.
        /// </summary>
        public event Action OnTokenReceived;

        /// <summary>
        /// The SAML response to present at the next sign-in, or null.
        /// </summary>
        public string Token
        {
            get { return _token; }
            set
            {
                _token = value;
                if (value != null)
                {
                    OnTokenReceived?.Invoke();
                }
            }
        }

        internal override string Type => "Saml";

        /// <summary>
        /// The provider alone: who signs in is only known at the external identity provider, so
        /// the device's cookie is kept per provider.
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return Name;
        }

        public override ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectSamlLoginHandler(actionCenter, controllerLoginApi, providerHandlerFactory, loginData, this);
        }

        /// <summary>
        /// A SAML response is good for one sign-in only. The redirect is kept, so that a renewal
        /// can open the external identity provider again.
        /// </summary>
        public override void DiscardToken()
        {
            Token = null;
        }

        /// <summary>
        /// The user is needed unless a SAML response is waiting to be presented.
        /// </summary>
        public override bool RequireUiAction()
        {
            return Token == null;
        }

        /// <summary>
        /// Forgets the SAML response and the redirect of a failed sign-in.
        /// </summary>
        public void CleanUp()
        {
            Token = null;
            base.DiscardToken();
        }

        protected override void CopyProviderSettings(IdentityProvider other)
        {
            var provider = (SamlProvider)other;
            // Set without OnTokenReceived: a copied response was not received just now.
            _token = provider._token ?? _token;
            if (provider.Location != null)
            {
                SeeOther(provider.Location);
            }
        }
    }
}
