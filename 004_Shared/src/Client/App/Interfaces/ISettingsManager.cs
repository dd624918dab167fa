using System;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Non-secret settings of the client or the service. Secrets live in ISecureStorage.
    /// </summary>
    public interface ISettingsManager
    {
        /// <summary>
        /// True while running as a service with no user to ask (headless, or PLAP with no user
        /// session attached); logins then go ahead on stored settings alone.
        /// </summary>
        bool IsService { get; set; }
        TimeoutSettings TimeoutSettings { get; }
        bool AutoStart { get; set; }

        /// <summary>
        /// The normalized controller URL (see UrlFormatter), or null when none is stored.
        /// </summary>
        Uri ControllerUrl { get; set; }

        /// <summary>
        /// The last identity provider the user chose, serialized; null when there is none.
        /// </summary>
        byte[] SelectedProvider { get; set; }
        string PreferredProvider { get; }
        string PreferredAuthenticationCertificateName { get; }
        bool DefaultRememberMe { get; }
        bool HasPendingVersionUpdate { get; set; }
        bool ShowUpdateSuccess { get; set; }

        /// <summary>
        /// JSON object of string values provisioned by device management; null when there is
        /// none.
        /// </summary>
        string ManagedAppConfig { get; set; }

        /// <summary>
        /// Folder where device scripts are saved and run from.
        /// </summary>
        string ScriptsPath { get; }

        /// <summary>
        /// Removes every stored setting.
        /// </summary>
        void Wipe();
    }
}
