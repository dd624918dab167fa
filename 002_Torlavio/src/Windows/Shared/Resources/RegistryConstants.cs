/*
 * Registry locations written as strings that begin with the hive, covering the Uninstall entry,
 * the software key and the per-user Run value.
 */
namespace Windows.Shared.Resources
{
    public static class RegistryConstants
    {
        public const string RegistryArp = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvsaTix\";
        public const string RegistryArpSoftware = @"HKLM\Software\\Eldemex\\EvsaTix\";
        public const string RegistryRunPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\EvsaTix SDP";

        /// <summary>
        /// Each derived path appends a value name straight onto RegistryArp, so that constant must
        /// keep its trailing backslash. For example, this one becomes the Uninstall subkey path
        /// followed by ExecutableLocation.
        /// </summary>
        public const string RegistryExecutablePath = RegistryArp + "ExecutableLocation";
        public const string RegistryExecutableServicePath = RegistryArp + "ExecutableServiceLocation";
        public const string RegistryInstallLocation = RegistryArp + "InstallLocation";
    }
}
