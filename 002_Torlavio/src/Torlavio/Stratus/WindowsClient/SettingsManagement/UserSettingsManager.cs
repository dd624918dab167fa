using System;
using System.IO;
using Shared.Client;
using Shared.Client.Url;

namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Settings of the per-user client, kept as values of the user's keychain, so that wiping the
    /// user's secure storage forgets them too. Nothing is preferred by configuration: the user
    /// chooses the provider and the certificate.
    /// </summary>
    public class UserSettingsManager : global::Stratus.WindowsClient.SettingsManagement.SettingsManager
    {
        private const string ControllerUrlKey = "ControllerUrl";
        private const string SelectedProviderKey = "SelectedProvider";
        private const string AutoStartKey = "AutoStart";

        private readonly Keychain _keychain;

        public UserSettingsManager(Keychain keychain)
        {
            _keychain = keychain;
        }

        public override bool IsService { get; set; }

        public override TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;

        /// <summary>
        /// On until the user turns it off.
        /// </summary>
        public override bool AutoStart
        {
            get { return _keychain.GetCustomValue(AutoStartKey) != bool.FalseString; }
            set { _keychain.StoreCustomValue(AutoStartKey, value.ToString()); }
        }

        /// <summary>
        /// Null when none is stored; setting null removes the stored one.
        /// </summary>
        public override Uri ControllerUrl
        {
            get { return UrlFormatter.NormalizedControllerUrl(_keychain.GetCustomValue(ControllerUrlKey)); }
            set { Store(ControllerUrlKey, value?.ToString()); }
        }

        public override byte[] SelectedProvider
        {
            get
            {
                var value = _keychain.GetCustomValue(SelectedProviderKey);
                return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
            }
            set { Store(SelectedProviderKey, value == null ? null : Convert.ToBase64String(value)); }
        }

        public override string PreferredProvider => null;

        public override string PreferredAuthenticationCertificateName => null;

        public override string ScriptsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaTix", "Scripts");

        private void Store(string key, string value)
        {
            if (value == null)
            {
                _keychain.RemoveCustomValue(key);
            }
            else
            {
                _keychain.StoreCustomValue(key, value);
            }
        }
    }
}
