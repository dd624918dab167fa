/*
 * Decides whether a configuration contract carries any setting at all. It counts as empty only
 * when all seven of its string fields are null or empty.
 */
using Shared.Service.Configurator.Contracts;

namespace Shared.Extensions
{
    public static class ConfigurationContractExtensions
    {
        /// <summary>
        /// True when no setting is given.
        /// </summary>
        public static bool IsEmpty(this ConfigurationContract contract)
        {
            // Whitespace-only values count as given, because IsNullOrEmpty does not trim. A null
            // contract throws here, since its properties are read directly.
            return string.IsNullOrEmpty(contract.Username) && string.IsNullOrEmpty(contract.Password) &&
                   string.IsNullOrEmpty(contract.ControllerUrl) && string.IsNullOrEmpty(contract.IdentityProvider) &&
                   string.IsNullOrEmpty(contract.TrustedCertificatePath) &&
                   string.IsNullOrEmpty(contract.AuthenticationCertificatePath) &&
                   string.IsNullOrEmpty(contract.AuthenticationCertificatePassword);
        }
    }
}
