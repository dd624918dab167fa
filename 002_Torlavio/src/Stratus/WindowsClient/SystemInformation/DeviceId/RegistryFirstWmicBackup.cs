using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Optional;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.SystemInformation.DeviceId
{
    /// <summary>
    /// Reads the device id from the registry first: the product's DeviceId value, which an
    /// administrator may set, then the Windows machine GUID. As a backup it asks WMI (wmic) for the
    /// SMBIOS UUID, or, where WMI is absent, reads the machine identifier of the Unix host
    /// (/etc/machine-id and its fallbacks). An id that is a GUID is returned in lower-case
    /// 8-4-4-4-12 form.
    /// </summary>
    public class RegistryFirstWmicBackup : IDeviceIdRetriever
    {
        private static readonly RegistryQuery[] RegistryDeviceIds =
        {
            new RegistryQuery(RegistryConstants.RegistryArpSoftware + "DeviceId"),
            new RegistryQuery(@"HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid")
        };

        private static readonly string[] MachineIdFiles =
        {
            "/etc/machine-id",
            "/var/lib/dbus/machine-id",
            "/sys/class/dmi/id/product_uuid"
        };

        public Option<string> RetrieveDeviceId()
        {
            return FromRegistry()
                .Else(() => Environment.OSVersion.Platform == PlatformID.Win32NT ? FromWmic() : FromMachineIdFile());
        }

        private static Option<string> FromRegistry()
        {
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            foreach (var query in RegistryDeviceIds)
            {
                try
                {
                    var deviceId = Normalize(RegistryManager.ReadRegValue(query, view));
                    if (deviceId != null)
                    {
                        Log.Debug($"Device id read from registry value '{query.SubKey}\\{query.ValueName}'.");
                        return Option.Some(deviceId);
                    }
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is IOException)
                {
                    Log.Warn($"Registry value '{query.SubKey}\\{query.ValueName}' could not be read: {e.Message}");
                }
            }

            return Option.None<string>();
        }

        /// <summary>
        /// "wmic csproduct get UUID" prints a "UUID" header line and the UUID below it.
        /// </summary>
        private static Option<string> FromWmic()
        {
            string output;
            try
            {
                output = ConsoleExecutor.Execute("wmic", "csproduct get UUID");
            }
            catch (Win32Exception e)
            {
                Log.Warn($"wmic could not be run: {e.Message}");
                return Option.None<string>();
            }

            var deviceId = output
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.Equals(line, "UUID", StringComparison.OrdinalIgnoreCase))
                .Select(Normalize)
                .FirstOrDefault(id => id != null && IsHardwareUuid(id));
            if (deviceId != null)
            {
                Log.Debug("Device id read from the SMBIOS UUID.");
            }

            return deviceId.SomeNotNull();
        }

        private static Option<string> FromMachineIdFile()
        {
            foreach (var file in MachineIdFiles)
            {
                try
                {
                    if (!File.Exists(file))
                    {
                        continue;
                    }

                    var deviceId = Normalize(File.ReadAllText(file));
                    if (deviceId != null && IsHardwareUuid(deviceId))
                    {
                        Log.Debug($"Device id read from '{file}'.");
                        return Option.Some(deviceId);
                    }
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    Log.Debug($"'{file}' could not be read: {e.Message}");
                }
            }

            return Option.None<string>();
        }

        /// <summary>
        /// Null for an empty value. A GUID in any of its forms, including the 32 hex digits of a
        /// machine-id, becomes its lower-case 8-4-4-4-12 form; any other value is kept as written.
        /// </summary>
        private static string Normalize(string value)
        {
            var trimmed = value?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return null;
            }

            return Guid.TryParse(trimmed, out var guid) ? guid.ToString("D") : trimmed;
        }

        /// <summary>
        /// Firmware without a UUID reports all zeros or all ones.
        /// </summary>
        private static bool IsHardwareUuid(string deviceId)
        {
            return Guid.TryParse(deviceId, out var guid) &&
                   guid != Guid.Empty &&
                   guid != new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
        }
    }
}
