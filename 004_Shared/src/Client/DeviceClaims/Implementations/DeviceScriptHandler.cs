using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Keeps the controller's device scripts in the settings' scripts folder, one file per script
    /// name, and runs them. A script is saved and run only when its content matches the checksum
    /// the controller listed for it (hex SHA-256, or SHA-512 by its length). CheckScripts returns
    /// script name to file path; timeouts are in seconds, zero or less meaning none.
    /// </summary>
    public class DeviceScriptHandler : IDeviceScriptHandler
    {
        private readonly ISettingsManager _settingsManager;
        private readonly List<ScriptExtensionHandler> _scriptExtensionHandlers;
        private readonly Dictionary<string, string> _expectedChecksums = new Dictionary<string, string>();
        private readonly object _checksumLock = new object();

        public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> scriptExtensionHandlers)
        {
            _settingsManager = settingsManager;
            _scriptExtensionHandlers = scriptExtensionHandlers ?? new List<ScriptExtensionHandler>();
        }

        /// <summary>
        /// A saved script whose content no longer matches its checksum is deleted here, so an
        /// outdated version can never run. Scripts with a name that is not a plain file name are
        /// left out of both results.
        /// </summary>
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            var scriptsToFetch = new Dictionary<string, string>();
            scriptsAlreadyExist = new Dictionary<string, string>();

            lock (_checksumLock)
            {
                _expectedChecksums.Clear();
                foreach (var scriptChecksum in scriptChecksums)
                {
                    var path = ScriptPath(scriptChecksum.Name);
                    if (path == null)
                    {
                        Log.Warn($"Device script name '{scriptChecksum.Name}' is not a valid file name, ignoring it.");
                        continue;
                    }

                    _expectedChecksums[scriptChecksum.Name] = NormalizeChecksum(scriptChecksum.Checksum);

                    if (File.Exists(path) && MatchesChecksum(File.ReadAllBytes(path), _expectedChecksums[scriptChecksum.Name]))
                    {
                        scriptsAlreadyExist[scriptChecksum.Name] = path;
                        continue;
                    }

                    if (File.Exists(path))
                    {
                        Log.Info($"Device script '{scriptChecksum.Name}' is outdated, removing it.");
                        File.Delete(path);
                    }

                    scriptsToFetch[scriptChecksum.Name] = path;
                }
            }

            Log.Debug($"Device scripts present: {scriptsAlreadyExist.Count}, to fetch: {scriptsToFetch.Count}");
            return scriptsToFetch;
        }

        /// <summary>
        /// Writes each downloaded script whose content matches its checksum; the content may be
        /// base64 of the file or the script text itself. A script that fails the check is not
        /// written and is logged. A failed download is passed on to the caller.
        /// </summary>
        public async Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            var scriptFiles = await downloadTask.ConfigureAwait(false);
            if (scriptFiles == null || scriptFiles.Count == 0)
            {
                return;
            }

            Directory.CreateDirectory(_settingsManager.ScriptsPath);
            foreach (var scriptFile in scriptFiles)
            {
                string expectedChecksum;
                lock (_checksumLock)
                {
                    _expectedChecksums.TryGetValue(scriptFile.Name ?? string.Empty, out expectedChecksum);
                }

                var path = ScriptPath(scriptFile.Name);
                if (expectedChecksum == null || path == null)
                {
                    Log.Warn($"Downloaded device script '{scriptFile.Name}' was not requested, ignoring it.");
                    continue;
                }

                var content = VerifiedContent(scriptFile.Content, expectedChecksum);
                if (content == null)
                {
                    Log.Error($"Downloaded device script '{scriptFile.Name}' does not match its checksum, not saving it.");
                    continue;
                }

                var temporaryPath = path + ".download";
                File.WriteAllBytes(temporaryPath, content);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temporaryPath, path);
                Log.Info($"Device script '{scriptFile.Name}' saved.");
            }
        }

        /// <summary>
        /// Waits for the script's path, runs it and returns its standard output, trimmed. A script
        /// with a registered extension runs through that interpreter; on Unix a script starting
        /// with "#!" runs through the interpreter it names; anything else is run as a program.
        /// Throws TimeoutException (after killing it) when the script runs longer than timeout
        /// seconds.
        /// </summary>
        public async Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout)
        {
            var scriptPath = await scriptDownloadTask.ConfigureAwait(false);
            if (string.IsNullOrEmpty(scriptPath) || !File.Exists(scriptPath))
            {
                throw new FileNotFoundException($"Device script '{scriptPath}' is not available.", scriptPath);
            }

            var startInfo = CreateStartInfo(scriptPath, args ?? string.Empty);
            return await Task.Run(() => Execute(startInfo, scriptPath, timeout)).ConfigureAwait(false);
        }

        private ProcessStartInfo CreateStartInfo(string scriptPath, string args)
        {
            var handler = _scriptExtensionHandlers.FirstOrDefault(extensionHandler => extensionHandler.CanHandle(scriptPath));
            if (handler != null)
            {
                return handler.CreateStartInfo(scriptPath, args);
            }

            var quotedScript = ConsoleExecutor.QuoteArgument(scriptPath);
            if (PlatformInformation.DetectOs() != Debug.OperatingSystem.Windows)
            {
                var interpreterLine = File.ReadLines(scriptPath).FirstOrDefault() ?? string.Empty;
                if (interpreterLine.StartsWith("#!", StringComparison.Ordinal))
                {
                    // As the kernel does: the interpreter and at most one argument, then the script.
                    var parts = interpreterLine.Substring(2).Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0)
                    {
                        var interpreterArgument = parts.Length > 1 ? ConsoleExecutor.QuoteArgument(parts[1].Trim()) + " " : string.Empty;
                        return new ProcessStartInfo(parts[0], $"{interpreterArgument}{quotedScript} {args}".TrimEnd());
                    }
                }

                // Saved scripts carry no execute permission; a program needs it to start.
                ConsoleExecutor.Execute("chmod", "u+x " + quotedScript);
            }

            return new ProcessStartInfo(scriptPath, args);
        }

        private static string Execute(ProcessStartInfo startInfo, string scriptPath, int timeout)
        {
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? string.Empty;

            var name = Path.GetFileName(scriptPath);
            Log.Debug($"Running device script '{name}': {startInfo.FileName} {startInfo.Arguments}");
            using (var process = new Process { StartInfo = startInfo })
            {
                process.Start();
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();

                var milliseconds = timeout > 0 ? (int)Math.Min(int.MaxValue, timeout * 1000L) : -1;
                if (!process.WaitForExit(milliseconds))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // It exited between the wait and the kill.
                    }

                    throw new TimeoutException($"Device script '{name}' did not finish within {timeout} seconds and was stopped.");
                }

                // The parameterless wait also waits for the redirected streams to close.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Log.Warn($"Device script '{name}' exited with code {process.ExitCode}: {error.Result.Trim()}");
                }

                return output.Result.Trim();
            }
        }

        /// <summary>
        /// The script's file in the scripts folder, or null when the name is not a plain file name.
        /// </summary>
        private string ScriptPath(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                return null;
            }

            return Path.Combine(_settingsManager.ScriptsPath, name);
        }

        private static byte[] VerifiedContent(string content, string expectedChecksum)
        {
            if (content == null)
            {
                return null;
            }

            try
            {
                var decoded = Convert.FromBase64String(content);
                if (MatchesChecksum(decoded, expectedChecksum))
                {
                    return decoded;
                }
            }
            catch (FormatException)
            {
                // Not base64: the content is the script text.
            }

            var text = Encoding.UTF8.GetBytes(content);
            return MatchesChecksum(text, expectedChecksum) ? text : null;
        }

        private static string NormalizeChecksum(string checksum)
        {
            return new string((checksum ?? string.Empty).Where(c => c != ':' && !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        private static bool MatchesChecksum(byte[] content, string expectedChecksum)
        {
            HashAlgorithm algorithm;
            switch (expectedChecksum.Length)
            {
                case 64:
                    algorithm = SHA256.Create();
                    break;
                case 128:
                    algorithm = SHA512.Create();
                    break;
                default:
                    return false;
            }

            using (algorithm)
            {
                var actual = BitConverter.ToString(algorithm.ComputeHash(content)).Replace("-", string.Empty).ToLowerInvariant();
                return actual == expectedChecksum;
            }
        }
    }
}
