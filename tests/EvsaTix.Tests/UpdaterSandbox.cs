using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// A machine of its own for the updater programs: their temp folder (pipes, staged installers),
    /// registry (MONO_REGISTRY_PATH), Mono certificate store (XDG_CONFIG_HOME; it trusts a test root
    /// and its CRL) and the sc stand-in's services all live under one folder. On creation the
    /// installer stand-in installs version 1.0.0 there and the bootloader (`self`) installs and
    /// starts the updater service through sc; Dispose stops it and removes the folder.
    /// </summary>
    public class UpdaterSandbox : IDisposable
    {
        public const string ServiceName = "EvsatixUpdateService";
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);
        private readonly string _root = FindRepositoryRoot();
        private readonly Dictionary<string, string> _environment;

        public UpdaterSandbox(string uiChoices = "cancel", int installerFails = 0)
        {
            _environment = new Dictionary<string, string>
            {
                ["TMPDIR"] = In("tmp"),
                ["MONO_REGISTRY_PATH"] = In("registry"),
                ["XDG_CONFIG_HOME"] = In("config"),
                ["PATH"] = Path.Combine(_root, "stubs", "sc") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["EVSATIX_SC_DIR"] = In("sc"),
                ["EVSATIX_INSTALL_DIR"] = In("install"),
                ["EVSATIX_INSTALLER_PAYLOAD"] = Path.Combine(_root, "bin"),
                ["EVSATIX_INSTALLER_VERSION"] = "2.0.0",
                ["EVSATIX_INSTALLER_FAILS"] = installerFails.ToString(),
                ["EVSATIX_UPDATER_UI_CHOICES"] = uiChoices,
                ["EVSATIX_UPDATER_UI_LOG"] = In("ui.log"),
            };
            Directory.CreateDirectory(In("tmp"));
            try
            {
                TrustedInstaller = Sign("trusted");
                var trust = Directory.CreateDirectory(In("config/.mono/certs/Trust")).FullName;
                File.Copy(In("pki-trusted/ca.cer"), Path.Combine(trust, "ca.cer"));
                File.Copy(In("pki-trusted/ca.crl"), Path.Combine(trust, "ca.crl"));
                Install("1.0.0");
                Run("mono", $"\"{Bootloader}\" self");
                WaitFor(() => !Directory.Exists(UpgradeFolder) && ScQuery().Contains("4  RUNNING"));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "evsatix-updater-" + Guid.NewGuid().ToString("N"));
        public string TrustedInstaller { get; }
        public string Unsigned => Path.Combine(_root, "bin", "EvsaTixInstallerStub.exe");
        public string UpgradeFolder => In("install/upgrade");
        public string Bootloader => In("install/upgrade/EvsaTixUpdater.exe");
        public string ClientVersion => File.ReadAllText(In("install/client/version.txt")).Trim();
        public string[] InstallerRuns => File.ReadAllLines(In("install/client/installer-runs.txt"));
        public string[] UiCalls => File.Exists(In("ui.log")) ? File.ReadAllLines(In("ui.log")) : new string[0];

        /// <summary>
        /// The service's process as the sc stand-in started it; 0 while there is none.
        /// </summary>
        public int ServicePid => JObject.Parse(File.ReadAllText(In("sc/services.json")))[ServiceName]?.Value<int?>("pid") ?? 0;

        public string In(string relativePath) => Path.Combine(Folder, relativePath);

        /// <summary>
        /// Signs a copy of the installer stand-in with the test PKI of that name (made at first use).
        /// </summary>
        public string Sign(string pki)
        {
            var signed = In(pki + ".exe");
            Run(Path.Combine(_root, "stubs", "installer", "sign.sh"), $"\"{In("pki-" + pki)}\" \"{Unsigned}\" \"{signed}\"");
            return signed;
        }

        /// <summary>
        /// Runs the installer stand-in by hand, as a first installation would.
        /// </summary>
        public void Install(string version)
        {
            Run("mono", $"\"{Unsigned}\" /S /X", new Dictionary<string, string> {["EVSATIX_INSTALLER_VERSION"] = version, ["EVSATIX_INSTALLER_FAILS"] = "0"});
        }

        /// <summary>
        /// Runs the sc stand-in, as the updater does, and returns what it prints.
        /// </summary>
        public string Sc(string command) => Run(Path.Combine(_root, "stubs", "sc", "sc"), command + " " + ServiceName, null, false);

        public string ScQuery() => Sc("query");

        /// <summary>
        /// Sends `update{path}` for each path on one connection to evsatix.updater.service, as the
        /// client does, and returns the answers.
        /// </summary>
        public bool[] Update(params string[] paths)
        {
            var endPoint = Type.GetType("Mono.Unix.UnixEndPoint, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
            Socket socket = null;
            WaitFor(() =>
            {
                socket?.Dispose();
                socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) {ReceiveTimeout = 30000};
                try
                {
                    socket.Connect((EndPoint) Activator.CreateInstance(endPoint, In("tmp/CoreFxPipe_evsatix.updater.service")));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            using (socket)
            {
                using (var stream = new NetworkStream(socket))
                {
                    var reader = new StreamReader(stream);
                    var writer = new StreamWriter(stream) {AutoFlush = true, NewLine = "\n"};
                    return paths.Select((path, id) =>
                    {
                        var request = new JObject {["jsonrpc"] = "2.0", ["method"] = "update", ["params"] = new JObject {["path"] = path}, ["id"] = id + 1};
                        writer.WriteLine(request.ToString(Formatting.None));
                        return JObject.Parse(reader.ReadLine()).Value<bool>("result");
                    }).ToArray();
                }
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            Assert.True(Poll(condition), "condition not met in time");
        }

        private static bool Poll(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed > Patience)
                {
                    return false;
                }

                Thread.Sleep(200);
            }

            return true;
        }

        public static bool HasExited(int pid)
        {
            try
            {
                return "ZX".Contains(File.ReadAllText($"/proc/{pid}/stat").Split(')').Last().Trim()[0]);
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Runs a program with the sandbox's environment and returns its output; fails the test on a
        /// non-zero exit when told to.
        /// </summary>
        public string Run(string program, string arguments, Dictionary<string, string> overrides = null, bool check = true)
        {
            var start = new ProcessStartInfo(program, arguments) {UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true};
            foreach (var variable in _environment.Concat(overrides ?? new Dictionary<string, string>()))
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }

            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit((int) Patience.TotalMilliseconds), $"{program} {arguments} did not end");
                Assert.True(!check || process.ExitCode == 0, $"{program} {arguments} exited {process.ExitCode}: {output} {error.Result}");
                return output;
            }
        }

        /// <summary>
        /// Lets a bootloader or installation still at work end, stops the service, ends what is left
        /// of the programs run from the folder and removes it.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Poll(() => ProcessesInFolder().All(pid => File.Exists(In("sc/services.json")) && pid == ServicePid));
                if (File.Exists(In("sc/services.json")) && ScQuery().Contains("4  RUNNING"))
                {
                    Sc("stop");
                    Poll(() => !ProcessesInFolder().Any());
                }

                foreach (var pid in ProcessesInFolder())
                {
                    try
                    {
                        Process.GetProcessById(pid).Kill();
                    }
                    catch (Exception)
                    {
                        // It has ended meanwhile.
                    }
                }
            }
            finally
            {
                Directory.Delete(Folder, true);
            }
        }

        private IEnumerable<int> ProcessesInFolder()
        {
            foreach (var process in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)))
            {
                string commandLine;
                try
                {
                    commandLine = File.ReadAllText($"/proc/{process}/cmdline");
                }
                catch (IOException)
                {
                    continue;
                }

                if (commandLine.Contains(Folder) && !HasExited(int.Parse(process)))
                {
                    yield return int.Parse(process);
                }
            }
        }

        private static string FindRepositoryRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "EvsaTix.slnx")))
            {
                folder = folder.Parent;
            }

            return folder?.FullName ?? throw new DirectoryNotFoundException("EvsaTix.slnx not found above the test folder");
        }
    }
}
