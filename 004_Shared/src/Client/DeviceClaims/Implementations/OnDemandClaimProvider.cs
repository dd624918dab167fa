using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Answers the controller's on-demand claims from this machine. Paths may hold environment
    /// variables such as %ProgramFiles%; times are UTC. Services are asked from the service
    /// control manager (sc) on Windows, from systemd or else the SysV service tool on Unix; the
    /// registry is the Windows registry, or Mono's emulation of it on Unix. A missing file or
    /// registry entry throws, and the claim then has no value.
    /// </summary>
    public class OnDemandClaimProvider : IOnDemandClaimProvider
    {
        private const string SystemdRuntimeDirectory = "/run/systemd/system";
        private const string ServiceUnitSuffix = ".service";

        public long FileSize(string filePath)
        {
            return ExistingFile(filePath).Length;
        }

        public bool FileExists(string filePath)
        {
            return File.Exists(ExpandPath(filePath));
        }

        public DateTime FileCreated(string filePath)
        {
            return ExistingFile(filePath).CreationTimeUtc;
        }

        public DateTime FileUpdated(string filePath)
        {
            return ExistingFile(filePath).LastWriteTimeUtc;
        }

        /// <summary>
        /// The file version from the file's version resource, else its product version; null for a
        /// file without one (for example a Unix program).
        /// </summary>
        public string FileVersion(string filePath)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(ExistingFile(filePath).FullName);
            var version = string.IsNullOrWhiteSpace(versionInfo.FileVersion) ? versionInfo.ProductVersion : versionInfo.FileVersion;
            return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
        }

        /// <summary>
        /// Lower-case hex.
        /// </summary>
        public string FileSHA512(string filePath)
        {
            using (var stream = ExistingFile(filePath).OpenRead())
            using (var sha512 = SHA512.Create())
            {
                return BitConverter.ToString(sha512.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// The name is compared without case and with or without an ".exe" ending.
        /// </summary>
        public bool ProcessRunning(string processName)
        {
            var wanted = ProcessNameWithoutExtension(processName);
            return RunningProcessNames().Any(name => string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The distinct names of the running processes, sorted.
        /// </summary>
        public ComparableList ProcessList()
        {
            return new ComparableList(RunningProcessNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The name is compared without case; on Unix a ".service" ending is optional.
        /// </summary>
        public bool ServiceRunning(string serviceName)
        {
            var wanted = PlatformInformation.DetectOs() == Debug.OperatingSystem.Windows ? serviceName : UnitName(serviceName);
            return RunningServiceNames().Any(name => string.Equals(name, wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The names of the running services, sorted.
        /// </summary>
        public ComparableList ServiceList()
        {
            return new ComparableList(RunningServiceNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the path names an existing key, or a value inside an existing key.
        /// </summary>
        public bool RegExists(string path)
        {
            var registryPath = RegistryPath.Parse(path);
            using (var baseKey = RegistryKey.OpenBaseKey(registryPath.Hive, RegistryViewForOs()))
            {
                using (var key = baseKey.OpenSubKey(registryPath.KeyPath))
                {
                    if (key != null)
                    {
                        return true;
                    }
                }

                using (var parent = baseKey.OpenSubKey(registryPath.ParentPath))
                {
                    return parent != null && parent.GetValueNames()
                        .Any(name => string.Equals(name, registryPath.ValueName, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// The value the path names, or the default value when it names a key. Multi-string values
        /// are joined with commas and binary values are given as hex.
        /// </summary>
        public string RegQuery(string path)
        {
            var registryPath = RegistryPath.Parse(path);
            using (var baseKey = RegistryKey.OpenBaseKey(registryPath.Hive, RegistryViewForOs()))
            {
                object value;
                using (var key = baseKey.OpenSubKey(registryPath.KeyPath))
                {
                    value = key?.GetValue(string.Empty);
                }

                if (value == null)
                {
                    using (var parent = baseKey.OpenSubKey(registryPath.ParentPath))
                    {
                        if (parent == null || !parent.GetValueNames().Contains(registryPath.ValueName, StringComparer.OrdinalIgnoreCase))
                        {
                            throw new KeyNotFoundException($"Registry entry '{path}' does not exist.");
                        }

                        value = parent.GetValue(registryPath.ValueName);
                    }
                }

                switch (value)
                {
                    case string[] strings:
                        return string.Join(",", strings);
                    case byte[] bytes:
                        return BitConverter.ToString(bytes).Replace("-", string.Empty);
                    default:
                        return value?.ToString();
                }
            }
        }

        private static string ExpandPath(string filePath)
        {
            return Environment.ExpandEnvironmentVariables(filePath ?? string.Empty);
        }

        private static FileInfo ExistingFile(string filePath)
        {
            var file = new FileInfo(ExpandPath(filePath));
            if (!file.Exists)
            {
                throw new FileNotFoundException($"File '{file.FullName}' does not exist.", file.FullName);
            }

            return file;
        }

        private static string ProcessNameWithoutExtension(string processName)
        {
            var name = (processName ?? string.Empty).Trim();
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        private static string[] RunningProcessNames()
        {
            var processes = Process.GetProcesses();
            try
            {
                return processes.Select(ProcessName).Where(name => !string.IsNullOrEmpty(name)).ToArray();
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        private static string ProcessName(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                // The process exited while the list was read.
                return null;
            }
        }

        private static string[] RunningServiceNames()
        {
            if (PlatformInformation.DetectOs() == Debug.OperatingSystem.Windows)
            {
                // "sc query" lists the active services as "SERVICE_NAME: name" lines.
                return Lines(Run("sc", "query type= service state= active"))
                    .Where(line => line.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
                    .Select(line => line.Substring("SERVICE_NAME:".Length).Trim())
                    .ToArray();
            }

            if (Directory.Exists(SystemdRuntimeDirectory))
            {
                // "name.service loaded active running Description" per line.
                return Lines(Run("systemctl", "list-units --type=service --state=running --no-legend --plain --no-pager"))
                    .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
                    .Where(unit => unit != null)
                    .Select(UnitName)
                    .ToArray();
            }

            // SysV init: " [ + ]  name" marks a running service.
            return Lines(Run(File.Exists("/usr/sbin/service") ? "/usr/sbin/service" : "service", "--status-all"))
                .Where(line => line.Replace(" ", string.Empty).StartsWith("[+]", StringComparison.Ordinal))
                .Select(line => line.Substring(line.IndexOf(']') + 1).Trim())
                .ToArray();
        }

        private static string UnitName(string serviceName)
        {
            var name = (serviceName ?? string.Empty).Trim();
            return name.EndsWith(ServiceUnitSuffix, StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - ServiceUnitSuffix.Length) : name;
        }

        private static string Run(string program, string arguments)
        {
            try
            {
                return ConsoleExecutor.Execute(program, arguments);
            }
            catch (Win32Exception e)
            {
                throw new InvalidOperationException($"Could not run '{program}': {e.Message}", e);
            }
        }

        private static string[] Lines(string output)
        {
            return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static RegistryView RegistryViewForOs()
        {
            // A 32-bit process on 64-bit Windows would otherwise read the WOW6432Node copies.
            return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
        }

        /// <summary>
        /// "HIVE\key\...\name", where the hive is written short (HKLM) or long
        /// (HKEY_LOCAL_MACHINE).
        /// </summary>
        private class RegistryPath
        {
            public RegistryHive Hive { get; private set; }
            public string KeyPath { get; private set; }
            public string ParentPath { get; private set; }
            public string ValueName { get; private set; }

            public static RegistryPath Parse(string path)
            {
                var parts = (path ?? string.Empty).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    throw new ArgumentException($"Registry path '{path}' names no key below a hive.");
                }

                return new RegistryPath
                {
                    Hive = ParseHive(parts[0]),
                    KeyPath = string.Join("\\", parts.Skip(1)),
                    ParentPath = string.Join("\\", parts.Skip(1).Take(parts.Length - 2)),
                    ValueName = parts[parts.Length - 1]
                };
            }

            private static RegistryHive ParseHive(string hive)
            {
                switch (hive.ToUpperInvariant())
                {
                    case "HKLM":
                    case "HKEY_LOCAL_MACHINE":
                        return RegistryHive.LocalMachine;
                    case "HKCU":
                    case "HKEY_CURRENT_USER":
                        return RegistryHive.CurrentUser;
                    case "HKCR":
                    case "HKEY_CLASSES_ROOT":
                        return RegistryHive.ClassesRoot;
                    case "HKU":
                    case "HKEY_USERS":
                        return RegistryHive.Users;
                    case "HKCC":
                    case "HKEY_CURRENT_CONFIG":
                        return RegistryHive.CurrentConfig;
                    default:
                        throw new ArgumentException($"Unknown registry hive '{hive}'.");
                }
            }
        }
    }
}
