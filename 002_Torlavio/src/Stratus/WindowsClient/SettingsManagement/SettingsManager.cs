using System;
using System.Configuration;
using Shared.Client;
using Shared.Client.App.Interfaces;

namespace Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Base of the settings managers. Each mode decides the connection settings itself; the update
    /// flags and the managed app config are kept in the program's user settings.
    /// </summary>
    public abstract class SettingsManager : ISettingsManager
    {
        private readonly StoredSettings _storedSettings = new StoredSettings();

        public abstract bool IsService { get; set; }
        public abstract TimeoutSettings TimeoutSettings { get; }
        public abstract bool AutoStart { get; set; }
        public abstract Uri ControllerUrl { get; set; }
        public abstract byte[] SelectedProvider { get; set; }
        public abstract string PreferredProvider { get; }
        public abstract string PreferredAuthenticationCertificateName { get; }
        public abstract string ScriptsPath { get; }

        /// <summary>
        /// Identity providers start with remember-me off.
        /// </summary>
        public bool DefaultRememberMe => false;

        public bool HasPendingVersionUpdate
        {
            get { return _storedSettings.HasPendingVersionUpdate; }
            set { _storedSettings.HasPendingVersionUpdate = value; _storedSettings.Save(); }
        }

        public bool ShowUpdateSuccess
        {
            get { return _storedSettings.ShowUpdateSuccess; }
            set { _storedSettings.ShowUpdateSuccess = value; _storedSettings.Save(); }
        }

        public string ManagedAppConfig
        {
            get { return _storedSettings.ManagedAppConfig; }
            set { _storedSettings.ManagedAppConfig = value; _storedSettings.Save(); }
        }

        /// <summary>
        /// Puts the stored settings back to their defaults.
        /// </summary>
        public void Wipe()
        {
            _storedSettings.Reset();
        }

        /// <summary>
        /// The settings in user.config.
        /// </summary>
        private class StoredSettings : ApplicationSettingsBase
        {
            [UserScopedSetting, DefaultSettingValue("False")]
            public bool HasPendingVersionUpdate
            {
                get { return (bool) this[nameof(HasPendingVersionUpdate)]; }
                set { this[nameof(HasPendingVersionUpdate)] = value; }
            }

            [UserScopedSetting, DefaultSettingValue("False")]
            public bool ShowUpdateSuccess
            {
                get { return (bool) this[nameof(ShowUpdateSuccess)]; }
                set { this[nameof(ShowUpdateSuccess)] = value; }
            }

            [UserScopedSetting]
            public string ManagedAppConfig
            {
                get { return (string) this[nameof(ManagedAppConfig)]; }
                set { this[nameof(ManagedAppConfig)] = value; }
            }
        }
    }
}
