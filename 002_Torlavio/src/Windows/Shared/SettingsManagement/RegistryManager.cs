/*
 * Every call opens the hive's base key in the given view, opens or creates the subkey, and
 * disposes both before returning, so no key stays open between calls.
 */
using Microsoft.Win32;

namespace Windows.Shared.SettingsManagement
{
    /// <summary>
    /// Reads and writes the values that RegistryQuery names; a missing key or value reads as null
    /// (or 0).
    /// </summary>
    public static class RegistryManager
    {
        public static string ReadRegValue(RegistryQuery query, RegistryView view = RegistryView.Default)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(query.Hive, view))
            using (var key = baseKey.OpenSubKey(query.SubKey))
            {
                // A missing subkey or value gives null; any other value is turned into text with
                // ToString.
                return key?.GetValue(query.ValueName)?.ToString();
            }
        }

        public static int ReadRegValueInt(RegistryQuery query, RegistryView view)
        {
            // Missing, empty or non-numeric values give 0; a stored "42" gives 42.
            return int.TryParse(ReadRegValue(query, view), out var value) ? value : 0;
        }

        public static void WriteRegValue(RegistryQuery query, object value)
        {
            // Always the default view, and CreateSubKey creates any missing keys along the path.
            using (var baseKey = RegistryKey.OpenBaseKey(query.Hive, RegistryView.Default))
            using (var key = baseKey.CreateSubKey(query.SubKey))
            {
                key.SetValue(query.ValueName, value);
            }
        }

        public static bool RegKeyExists(RegistryQuery query, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(query.Hive, view))
            using (var key = baseKey.OpenSubKey(query.SubKey))
            {
                return key != null;
            }
        }

        public static void RemoveRegSubkey(RegistryQuery query, RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(query.Hive, view))
            {
                // false means a subkey that does not exist raises no error.
                baseKey.DeleteSubKeyTree(query.SubKey, false);
            }
        }
    }
}
