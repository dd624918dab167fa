/*
 * Registry paths in hive-prefixed form, built from ApplicationConstants at compile time: the
 * Uninstall entry key, a software key, the per-user Run value and three value paths under the
 * Uninstall entry.
 */
using Microsoft.Win32;

namespace Windows.Shared.Resources
{
    public static class RegistryConstants
    {
        /// <summary>
        /// The trailing backslash lets value names be appended directly, so RegistryInstallLocation
        /// is the Uninstall key, then the Id, then a backslash and InstallLocation.
        /// </summary>
        public const string RegistryArp = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ApplicationConstants.Id + "\\";
        public const string RegistryArpSoftware = "HKLM\\Software\\\\Eldemex\\\\EvsaTix\\";
        public const string RegistryRunPath = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\" + ApplicationConstants.Executable;
        public const string RegistryExecutablePath = RegistryArp + "ExecutableLocation";
        public const string RegistryExecutableServicePath = RegistryArp + "ExecutableServiceLocation";
        public const string RegistryInstallLocation = RegistryArp + "InstallLocation";
    }
}
