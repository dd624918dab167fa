/*
 * Splits the path once, in the constructor: the text after the last backslash is the value name,
 * the first non-empty segment picks the hive, and the remaining segments form the subkey.
 */
using System.Linq;
using Microsoft.Win32;

namespace Windows.Shared.SettingsManagement
{
    /// <summary>
    /// A registry location written as "HIVE\key\...\valueName"; a trailing '\' names the key
    /// itself.
    /// </summary>
    public class RegistryQuery
    {
        public RegistryQuery(string path)
        {
            var valueStart = path.LastIndexOf('\\');
            ValueName = path.Substring(valueStart + 1);
            var parts = path.Substring(0, valueStart).Split('\\').Where(part => part.Length > 0).ToList();
            // Only "HKCU" maps to CurrentUser; any other first segment means LocalMachine.
            // Example: HKCU\Software\A\Level gives subkey Software\A and value name Level.
            Hive = parts[0] == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
            SubKey = string.Join("\\", parts.Skip(1));
        }

        public RegistryHive Hive { get; }

        public string SubKey { get; }

        public string ValueName { get; }
    }
}
