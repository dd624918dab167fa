using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Picks the provider handler for the kind of identity provider.
    /// </summary>
    public class ProviderHandlerFactory
    {
        /// <summary>
        /// Null when there is no provider or no handler for its kind.
        /// </summary>
        public ProviderHandler CreateProviderHandler(IActionCenterProvider actionCenter, IdentityProvider provider)
        {
            switch (provider)
            {
                case CredentialProvider credentialProvider:
                    return new CredentialProviderHandler(actionCenter, credentialProvider);
                case CertificateProvider certificateProvider:
                    return new CertificateProviderHandler(actionCenter, certificateProvider);
                case SamlProvider samlProvider:
                    return new SamlProviderHandler(actionCenter, samlProvider);
                case null:
                    return null;
                default:
                    Log.Warn($"No provider handler for the identity provider '{provider.GetName()}'.");
                    return null;
            }
        }
    }
}
