using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Windows.Shared.Resources;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The stand-ins the client meets: a Controller (three identity providers, an update URL), a
    /// second one that demands OTP on-boarding, the tun service with its gateways, and the browser
    /// (stubs/browser first on the client's PATH, as xdg-open). Each client runs as a user of its
    /// own (HOME, USER) in a TMPDIR of this collection, where its pipes are.
    /// </summary>
    public class ClientStandIns : IDisposable
    {
        /// <summary>
        /// The same id is written into the Controller configuration for the local provider and used
        /// in the tests' tun commands, so the two must match.
        /// </summary>
        public const string LocalProviderId = "6f1c2b1e-6a55-4d59-8a76-2f0b0c3f0a01";
        private const string JwtSecret = "client-tests-secret";
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        private readonly string _root;
        /// <summary>
        /// Twelve hex characters prefix the temp folder and every user name, keeping concurrent
        /// fixtures apart.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly string _folder;
        private readonly List<Process> _processes = new List<Process>();

        public string ControllerUrl { get; }
        public string OnBoardingControllerUrl { get; }
        public string P12Path { get; }
        public string InstallerPath => Path.Combine(_folder, "EvsaTixSetup.exe");
        private string ClientTmp => Path.Combine(_folder, "tmp");

        public ClientStandIns()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The walk goes up from the test binaries to the folder holding EvsaTix.slnx, where
            // bin and stubs live. Reaching the file system root without finding it throws.
            while (!File.Exists(Path.Combine(root.FullName, "EvsaTix.slnx")))
            {
                root = root.Parent ?? throw new DirectoryNotFoundException("EvsaTix.slnx not found above the tests");
            }

            _root = root.FullName;
            _folder = Path.Combine(Path.GetTempPath(), "evsatix-client-" + _id);
            Directory.CreateDirectory(ClientTmp);
            // The client only passes this file on, so placeholder text is enough.
            File.WriteAllText(InstallerPath, "MZ stand-in installer");
            try
            {
                // The update URL is a file URI pointing at the placeholder installer.
                var lines = StartController("controller", new JObject {["clientUpdateUrl"] = new Uri(InstallerPath).AbsoluteUri});
                ControllerUrl = Value(lines, "url");
                // Only the first space-separated word of the p12 value is the file path.
                P12Path = Value(lines, "p12").Split(' ')[0];
                OnBoardingControllerUrl = Value(StartController("onboarding", new JObject {["otpEnrollment"] = true}), "url");
                Start("tun-service/tun_service.py", "listening", true, "--jwt-secret", JwtSecret, "--control", Path.Combine(_folder, "tun.control"));
            }
            catch
            {
                // Processes that had already started are killed before the exception goes on.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                try
                {
                    // A process that has already exited makes Kill throw
                    // InvalidOperationException, which is ignored below.
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                    // It has ended already.
                }
            }

            var credentials = Path.Combine(ProgramPaths.GetProgramDataPath("EvsaTix"), "Credentials");
            // The pattern matches only files named after users from NewUser of this fixture. The
            // credential store names its files from the user name, which StartClient sets through
            // USER.
            foreach (var file in Directory.Exists(credentials) ? Directory.GetFiles(credentials, $"evsatix-client-{_id}-*.dat") : new string[0])
            {
                File.Delete(file);
            }

            try
            {
                // Files still held open by a dying process may keep the folder from going; that is
                // tolerated.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// A user no client has run as yet.
        /// </summary>
        public string NewUser()
        {
            // For example, evsatix-client-0123456789ab-89abcdef. Its home folder does not exist
            // until something creates it.
            return $"evsatix-client-{_id}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        }

        public string Home(string user) => Path.Combine(_folder, user);

        /// <summary>
        /// Where a pipe of the client's is: $TMPDIR/CoreFxPipe_NAME.
        /// </summary>
        public string PipePath(string name) => Path.Combine(ClientTmp, "CoreFxPipe_" + name);

        /// <summary>
        /// `mono bin/EvsaTix.exe client -c -u PIPEARGS` as the user; its output (the log) is kept.
        /// </summary>
        public Process StartClient(string user, string pipeArgs, Action<string> output)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(_root, "bin", "EvsaTix.exe")}\" client -c -u {pipeArgs}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["TMPDIR"] = ClientTmp;
            start.EnvironmentVariables["HOME"] = Home(user);
            start.EnvironmentVariables["USER"] = user;
            start.EnvironmentVariables["PATH"] = Path.Combine(_root, "stubs", "browser") + Path.PathSeparator + start.EnvironmentVariables["PATH"];
            // Without these variables the client falls back to the .config and .local/share
            // folders under HOME, which is where the tests place files.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            var process = Process.Start(start);
            // When a stream ends, Data is null, and that null is handed to output too.
            process.OutputDataReceived += (_, line) => output(line.Data);
            process.ErrorDataReceived += (_, line) => output(line.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// One control command to the tun stand-in (its top comment lists them).
        /// </summary>
        public void Tun(string command)
        {
            using (var process = Process.Start(Python("tun-service/tun_service.py", "--control", Path.Combine(_folder, "tun.control"), "--command", command)))
            {
                var answer = process.StandardOutput.ReadToEnd();
                // The command fails unless the process ends within Patience and its output starts
                // with ok.
                Assert.True(process.WaitForExit((int) Patience.TotalMilliseconds) && answer.StartsWith("ok"), $"tun: {command}: {answer}");
            }
        }

        /// <summary>
        /// RFC 6238 code (HMAC-SHA-1, 30 s, 6 digits) of a base32 secret, as an authenticator app
        /// shows it.
        /// </summary>
        public static string Totp(string base32)
        {
            // Each base32 letter becomes its 5-bit index, padded with zeros. B, for example, gives
            // 00001.
            var bits = string.Concat(base32.TrimEnd('=').Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            // The bits are grouped into whole bytes, and leftover bits fewer than 8 are dropped.
            // Sixteen letters make 80 bits, so 10 bytes.
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            // The time step is Unix seconds divided by 30. BitConverter gives little-endian bytes
            // on common platforms, so reversing them gives the big-endian counter that HMAC needs.
            var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            Array.Reverse(step);
            using (var hmac = new HMACSHA1(key))
            {
                var hash = hmac.ComputeHash(step);
                // The low nibble of the last hash byte picks an offset from 0 to 15. The four
                // bytes starting there, with the top bit cleared, are taken mod 1000000 and
                // zero-padded, so 123 shows as 000123.
                var offset = hash[hash.Length - 1] & 0x0F;
                return (((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000).ToString("D6");
            }
        }

        private List<string> StartController(string name, JObject config)
        {
            // Every Controller gets the same secret, licence limit and three providers. Local
            // users is the default, and its id is fixed.
            config["jwtSecret"] = JwtSecret;
            config["licenseLimit"] = 100;
            config["identityProviders"] = JArray.Parse("[{'name': 'local', 'id': '" + LocalProviderId + "', 'displayName': 'Local users', 'type': 'Credentials', 'default': true}," +
                                                       "{'name': 'certificate', 'displayName': 'Certificate', 'type': 'Certificate'}, {'name': 'saml', 'displayName': 'Single sign-on', 'type': 'Saml'}]");
            var file = Path.Combine(_folder, name + ".json");
            File.WriteAllText(file, config.ToString());
            return Start("controller/controller.py", "ready", false, "--state", Path.Combine(_folder, name), "--port", "0", "--config", file);
        }

        /// <summary>
        /// The stand-in's output up to the line containing readyText; the rest is drained.
        /// </summary>
        private List<string> Start(string script, string readyText, bool onStandardError, params string[] args)
        {
            var process = Process.Start(Python(script, args));
            _processes.Add(process);
            var reader = onStandardError ? process.StandardError : process.StandardOutput;
            var lines = new List<string>();
            var read = reader.ReadLineAsync();
            // The loop throws when Wait times out or when a null line shows the stream has ended
            // before the ready text.
            while (read.Wait(Patience) && read.Result != null)
            {
                lines.Add(read.Result);
                if (read.Result.Contains(readyText))
                {
                    process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    return lines;
                }

                read = reader.ReadLineAsync();
            }

            throw new InvalidOperationException($"{script} did not start: {string.Join("\n", lines)}");
        }

        private ProcessStartInfo Python(string script, params string[] args)
        {
            // Each argument is wrapped in double quotes, with backslashes and quotes escaped, so
            // a"b is passed as "a\"b".
            var start = new ProcessStartInfo("python3", string.Join(" ", new[] {Path.Combine(_root, "stubs", script)}.Concat(args)
                .Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["TMPDIR"] = ClientTmp;
            return start;
        }

        private static string Value(IEnumerable<string> lines, string key)
        {
            return lines.First(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
        }
    }
}
