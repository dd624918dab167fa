/*
 * Settings for the service process. Most user-facing settings are fixed: auto start stays on,
 * there is no selected provider, and timeouts are the defaults. The controller URL, provider and
 * authentication certificate name are read from and written to the Keychain under fixed keys on
 * every access. Credential and certificate calls are forwarded to the SecureStorageBase passed in.
 */
using System;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using System.IO;

namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    public class ServiceSettingsManager : global::Stratus.WindowsClient.SettingsManagement.SettingsManager, IConfiguratorManager
    {
        private readonly SecureStorageBase _secureStorage;
        /// <summary>
        /// Custom values below go straight to this Keychain, not through _secureStorage.
        /// </summary>
        private readonly Keychain _keychain;

        /// <summary>
        /// These keys are used as written, unlike onboarding cookie keys, which SecureStorageBase
        /// lowercases.
        /// </summary>
        private const string ControllerUrlKey = "ControllerUrl";
        private const string AuthenticationCertificateKey = "AuthenticationCertificate";
        private const string PreferredProviderKey = "Provider";

        public override bool IsService { get; set; } = true;


        public ServiceSettingsManager(SecureStorageBase secureStorage, Keychain keychain)
        {
            _secureStorage = secureStorage;
            _keychain = keychain;
        }

        public override TimeoutSettings TimeoutSettings
        {
            // Always use default timeouts for the windows tunnel
            get { return TimeoutSettings.DefaultTimeouts; }
        }

        /// <summary>
        /// The setter discards the value, so AutoStart always reads true.
        /// </summary>
        public override bool AutoStart
        {
            get { return true; }
            set { }
        }

        public override Uri ControllerUrl
        {
            // Recomputed on each read from the stored ServiceControllerUrl; assignments to
            // ControllerUrl are ignored, and ServiceControllerUrl is the way to change it.
            get { return UrlFormatter.NormalizedControllerUrl(ServiceControllerUrl); }
            set { }
        }

        public override byte[] SelectedProvider
        {
            // Always null, and assignments are discarded.
            get { return null; }
            set { }
        }

        public override string PreferredProvider
        {
            get
            {
                // Reads the stored value each time, so changes made through ServiceProvider show
                // up at once.
                return ServiceProvider;
            }
        }

        public override string PreferredAuthenticationCertificateName
        {
            get
            {
                return ServiceAuthenticationCertificateName;
            }
        }

        public string ServiceControllerUrl
        {
            get { return _keychain.GetCustomValue(ControllerUrlKey); }
            set { _keychain.StoreCustomValue(ControllerUrlKey, value); }
        }

        public string ServiceProvider
        {
            get { return _keychain.GetCustomValue(PreferredProviderKey); }
            set { _keychain.StoreCustomValue(PreferredProviderKey, value); }
        }

        public string ServiceAuthenticationCertificateName
        {
            get
            {
                return _keychain.GetCustomValue(AuthenticationCertificateKey);
            }
            set
            {
                _keychain.StoreCustomValue(AuthenticationCertificateKey, value);
            }
        }

        public void StoreCredentials(Credentials credentials)
        {
            _secureStorage.StoreCredentials(credentials);
        }

        public void StoreCaCert(string hostname, string base64EncodedCaCertificate)
        {
            _secureStorage.StoreCaCertificate(hostname, base64EncodedCaCertificate);
        }

        public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            // The whole file is read into memory, and File.ReadAllBytes throws if the path does
            // not exist. The returned string comes back from
            // SecureStorageBase.StoreAuthenticationCertificate.
            return _secureStorage.StoreAuthenticationCertificate(File.ReadAllBytes(authenticationCertificatePath), authenticationCertificatePassword);
        }

        public void RemoveControllerUrl()
        {
            _keychain.RemoveCustomValue(ControllerUrlKey);
        }

        public void RemoveProvider()
        {
            _keychain.RemoveCustomValue(PreferredProviderKey);
        }

        public void RemoveCredentials()
        {
            _secureStorage.RemoveCredentials();
        }

        public void RemoveCaCert(string controllerUrl)
        {
            // Forwarded unchanged, so the argument must be the same key that StoreCaCert was given
            // as hostname.
            _secureStorage.RemoveCaCertificate(controllerUrl);
        }

        public void RemoveAuthenticationCertificateName()
        {
            _keychain.RemoveCustomValue(AuthenticationCertificateKey);
        }

        public Credentials GetCredentials()
        {
            return _secureStorage.FetchCredentials();
        }

        public string GetCaCert(string hostname)
        {
            return _secureStorage.FetchCaCertificate(hostname);
        }

        public SecureCertificate GetAuthenticationCert(string name)
        {
            // Matches on the certificate's simple name and returns the first match when several
            // share a name, or null when none match.
            return _secureStorage.FetchAuthenticationCertificates()
                .Find(certificate => certificate.Name == name);
        }

        /// <summary>
        /// Empty: the properties above read the Keychain on every access, so there is no cached
        /// state to refresh.
        /// </summary>
        public void ReloadConfiguration()
        {
        }

        public override string ScriptsPath
        {
            get
            {
                // Built under the roaming ApplicationData folder and recomputed on every read.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaTix", "Scripts");
            }
        }
    }
}
