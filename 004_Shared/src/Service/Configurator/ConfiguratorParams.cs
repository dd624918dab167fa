using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Url;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator
{
    public struct ConfiguratorParams
    {
        public string ControllerUrl;
        public string ProviderName;
        public string Username;
        public string Password;
        public string TrustedCaPath;
        public string AuthenticationCertificatePath;
        public string AuthenticationCertificatePassword;

        /// <summary>
        /// A provider named in the URL config wins over IdentityProvider. A missing controller URL
        /// falls back to the stored one, which keys the trusted CA certificate.
        /// </summary>
        public static ConfiguratorParams ParseFromContract(IConfiguratorManager configuratorManager, ConfigurationContract contract)
        {
            var controllerUrl = contract.ControllerUrl ?? configuratorManager.ServiceControllerUrl;
            // Only a URL given in this request names a provider; the URL is stored as it was given.
            UrlFormatter.NormalizedControllerUrl(contract.ControllerUrl, out string host);

            var providerName = GetProviderNameFromHost(host);

            return new ConfiguratorParams
            {
                ControllerUrl = controllerUrl,
                ProviderName = providerName ?? contract.IdentityProvider,
                Password = contract.Password,
                Username = contract.Username,
                TrustedCaPath = contract.TrustedCertificatePath,
                AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
            };
        }

        private static string GetProviderNameFromHost(string host)
        {
            string providerName = null;
            // A null or empty host gives a null provider name without parsing.
            if (!string.IsNullOrEmpty(host))
            {
                var urlConfig = UrlFormatter.ParseUrlConfig(host);
                providerName = urlConfig?.IdentityProviderName;
            }

            return providerName;
        }
    }
}
