/*
 * Reads log-level settings from the 32-bit registry view and parses them case-insensitively into
 * LogLevel. Both public readers share one helper that falls back to LogOnly.
 */
namespace Stratus.WindowsClient.Logs
{
    using System;
    using System.Security.AccessControl;
    using System.Security.Principal;

    using Microsoft.Win32;

    using Shared.Client;
    using Shared.Debug;

    using Windows.Shared.Resources;
    using Windows.Shared.SettingsManagement;

    public static class LogUtil
    {
        public static bool ReadLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            return ReadLogLevelKey(RegistryQueries.RegistryLogLevel, out parsedLogLevel);
        }

        public static bool ReadPlapLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            return ReadLogLevelKey(RegistryQueries.RegistryPlapLogLevel, out parsedLogLevel);
        }

        private static bool ReadLogLevelKey(RegistryQuery query, out LogLevel parsedLogLevel)
        {
            string value = RegistryManager.ReadRegValue(query, RegistryView.Registry32);
            // With ignoreCase set, "debug" and "Debug" both match; Enum.TryParse also accepts
            // numeric strings.
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out parsedLogLevel))
            {
                return true;
            }

            // An out parameter must be set on every path, so a missing, empty or unparsable value
            // reports false with LogOnly as the default.
            parsedLogLevel = LogLevel.LogOnly;
            return false;
        }
    }
}
