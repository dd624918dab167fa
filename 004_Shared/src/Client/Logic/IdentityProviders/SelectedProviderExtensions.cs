using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Keeps the selected identity provider in the settings' SelectedProvider bytes, as UTF-8
    /// JSON: kind, id, names, remember-me and the chosen certificate. No password or SAML response
    /// is written.
    /// </summary>
    public static class SelectedProviderExtensions
    {
        /// <summary>
        /// The stored provider, or null when none is stored or it cannot be read. A stored
        /// certificate only names the certificate; signing needs the one from the secure storage.
        /// </summary>
        public static IdentityProvider GetSelectedProvider(this ISettingsManager settingsManager)
        {
            var bytes = settingsManager.SelectedProvider;
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            try
            {
                var settings = JObject.Parse(Encoding.UTF8.GetString(bytes));
                var provider = IdentityProvider.Create(
                    (string)settings["type"],
                    settings.Value<string>("id") is string id ? Guid.Parse(id) : Guid.Empty,
                    (string)settings["name"],
                    (string)settings["displayName"],
                    settings.Value<bool?>("default") ?? false);

                if (provider is IRememberMe rememberMe)
                {
                    rememberMe.SetRememberMe(settings.Value<bool?>("rememberMe") ?? false);
                }

                if (provider is CertificateProvider certificateProvider && settings["certificateId"] != null)
                {
                    certificateProvider.SecureCertificate = new SecureCertificate(null)
                    {
                        Name = (string)settings["certificateName"],
                        Id = (string)settings["certificateId"]
                    };
                }

                return provider;
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
                Log.Warn("The stored identity provider could not be read. Reason: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Stores the provider; null clears the stored one.
        /// </summary>
        public static void SetSelectedProvider(this ISettingsManager settingsManager, IdentityProvider provider)
        {
            if (provider == null)
            {
                settingsManager.SelectedProvider = null;
                return;
            }

            var settings = new JObject
            {
                ["type"] = provider.Type,
                ["id"] = provider.Id.ToString(),
                ["name"] = provider.Name,
                ["displayName"] = provider.DisplayName,
                ["default"] = provider.Default
            };

            if (provider is IRememberMe rememberMe)
            {
                settings["rememberMe"] = rememberMe.RememberMe();
            }

            var certificate = (provider as CertificateProvider)?.SecureCertificate;
            if (certificate != null)
            {
                settings["certificateName"] = certificate.Name;
                settings["certificateId"] = certificate.Id;
            }

            settingsManager.SelectedProvider = Encoding.UTF8.GetBytes(settings.ToString(Formatting.None));
        }
    }
}
