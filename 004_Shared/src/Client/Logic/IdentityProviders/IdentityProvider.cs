using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// One of the controller's identity providers, with what the user has given for signing in
    /// with it. The kind of provider decides the login step and the renewal prompts.
    /// </summary>
    public abstract class IdentityProvider
    {
        protected IdentityProvider(Guid id, string name, string displayName, bool isDefault)
        {
            Id = id;
            Name = name;
            DisplayName = displayName;
            Default = isDefault;
        }

        /// <summary>
        /// The controller's id of the provider; remedies name providers by it.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// The name the controller knows the provider by.
        /// </summary>
        public string Name { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Whether the controller offers this provider first.
        /// </summary>
        public bool Default { get; }

        /// <summary>
        /// Where the controller redirected the last sign-in (HTTP 303), or null.
        /// </summary>
        public string Location { get; private set; }

        /// <summary>
        /// The kind as the controller lists it: "Credentials", "Certificate" or "Saml".
        /// </summary>
        internal abstract string Type { get; }

        /// <summary>
        /// A provider of the kind the controller lists, or null for a kind this client does not
        /// support.
        /// </summary>
        public static IdentityProvider Create(string type, Guid id, string name, string displayName, bool isDefault)
        {
            switch (type?.ToLowerInvariant())
            {
                case "credentials":
                    return new CredentialProvider(id, name, displayName, isDefault);
                case "certificate":
                    return new CertificateProvider(id, name, displayName, isDefault);
                case "saml":
                    return new SamlProvider(id, name, displayName, isDefault);
                default:
                    Log.Warn($"Identity provider '{name}' of the unsupported kind '{type}' is left out.");
                    return null;
            }
        }

        /// <summary>
        /// The name shown to the user: the display name, or the name when there is none.
        /// </summary>
        public string GetName()
        {
            return string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;
        }

        /// <summary>
        /// Takes over the user's settings from another instance of the same provider (same kind
        /// and name). Anything else, including null, is ignored.
        /// </summary>
        public void CopySettings(IdentityProvider other)
        {
            if (other == null || ReferenceEquals(other, this) || other.GetType() != GetType() || other.Name != Name)
            {
                return;
            }

            CopyProviderSettings(other);
        }

        /// <summary>
        /// Called by CopySettings with a provider of the same kind and name.
        /// </summary>
        protected abstract void CopyProviderSettings(IdentityProvider other);

        /// <summary>
        /// Names the user of this provider for storing the on-boarding cookie; null when there is
        /// no one to name, and then no cookie is kept.
        /// </summary>
        public abstract string CreateDistinguishedOnBoardingCookieKey();

        /// <summary>
        /// The login step that signs in with this provider.
        /// </summary>
        public abstract ILoginHandler CreateLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData);

        /// <summary>
        /// Drops what was good for one sign-in only, after it was used or abandoned. Here that is
        /// the redirect; what the user gave for signing in again stays.
        /// </summary>
        public virtual void DiscardToken()
        {
            Location = null;
        }

        /// <summary>
        /// Whether a new claims token needs the user, so that it cannot be fetched in the
        /// background.
        /// </summary>
        public abstract bool RequireUiAction();

        /// <summary>
        /// Records the controller's redirect to an external identity provider.
        /// </summary>
        public void SeeOther(string location)
        {
            Location = location;
        }
    }
}
