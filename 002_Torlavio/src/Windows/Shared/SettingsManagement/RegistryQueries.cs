/*
 * Fixed registry locations, each parsed once into hive, subkey and value name when the class is
 * first used. Settings hang off RegistryConstants.RegistryArpSoftware, install and upgrade
 * locations off RegistryConstants.RegistryArp. Because RegistryQuery takes the text after the last
 * backslash as the value name, each prefix must end with a backslash for the suffix to name a
 * value under that key.
 */
using Windows.Shared.Resources;

namespace Windows.Shared.SettingsManagement
{
    /// <summary>
    /// The registry values the programs read: settings under the product's software key, install
    /// locations under its uninstall (ARP) key.
    /// </summary>
    public static class RegistryQueries
    {
        public static readonly RegistryQuery RegistryLogLevel = new RegistryQuery(RegistryConstants.RegistryArpSoftware + "LogLevel");
        public static readonly RegistryQuery RegistryPlapLogLevel = new RegistryQuery(RegistryConstants.RegistryArpSoftware + "PlapLogLevel");
        public static readonly RegistryQuery RegistryApplicationNormalDesktop = new RegistryQuery(RegistryConstants.RegistryArpSoftware + "NormalDesktop");
        public static readonly RegistryQuery RegistryUpdaterUpgradedQuery = new RegistryQuery(RegistryConstants.RegistryArpSoftware + "UpdaterUpgraded");
        /// <summary>
        /// Same pattern under the uninstall key; only the value name differs between these four
        /// locations.
        /// </summary>
        public static readonly RegistryQuery RegistryUpdaterInstallLocationQuery = new RegistryQuery(RegistryConstants.RegistryArp + "UpdaterInstallLocation");
        public static readonly RegistryQuery RegistryUpdaterServiceInstallLocationQuery = new RegistryQuery(RegistryConstants.RegistryArp + "UpdaterServiceLocation");
        public static readonly RegistryQuery RegistryUpdaterBootloaderInstallLocationQuery = new RegistryQuery(RegistryConstants.RegistryArp + "UpdaterBootloaderLocation");
        public static readonly RegistryQuery RegistryUpdaterUpgradeLocationQuery = new RegistryQuery(RegistryConstants.RegistryArp + "UpdaterUpgradeLocation");
    }
}
