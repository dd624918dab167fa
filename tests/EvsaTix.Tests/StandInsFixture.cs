using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.App;
using Torlavio.Stratus.WindowsClient.Application;
using Torlavio.Stratus.WindowsClient.Proxy;
using Windows.Shared.Pipe;
using WindowsServiceConfigurator.Options;
using Xunit;
using Deployment = (string Id, System.Collections.Generic.Dictionary<string, (string Status, string Claims, string Entitlement)> Sites);

namespace EvsaTix.Tests
{
    /// <summary>
    /// The running stand-ins (Controller with two sites, user1 and user2 and a licence limit of one user;
    /// tun service with its gateways) and the headless service, started in this process the way
    /// Program.RunApplication runs HeadlessApplication, serving the configurator on its real pipe.
    /// </summary>
    public class StandInsFixture : IDisposable
    {
        public const string Password = "secret";
        private const string StandInIssuer = "EvsaTix Controller stand-in";
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        private const string ControllerConfig = @"{
  ""users"": [{""username"": ""user1"", ""password"": ""secret""}, {""username"": ""user2"", ""password"": ""secret2""}],
  ""licenseLimit"": 1,
  ""sites"": [
    {""name"": ""site1"", ""routes"": [""10.10.0.0/16""], ""ipv4Pool"": ""100.64.0.0/24"",
     ""gateways"": [{""name"": ""gateway1"", ""controlChannelUrl"": ""https://127.0.0.1:9443"", ""vpndUrl"": ""127.0.0.1:9444"", ""vpnProtocol"": ""tls"", ""weight"": 100}]},
    {""name"": ""site2"", ""routes"": [""10.20.0.0/16""], ""ipv4Pool"": ""100.64.1.0/24"",
     ""gateways"": [{""name"": ""gateway2"", ""controlChannelUrl"": ""https://127.0.0.1:9543"", ""vpndUrl"": ""127.0.0.1:9544"", ""vpnProtocol"": ""tls"", ""weight"": 100}]}]
}";

        private readonly string _root;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evsatix-jobs-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _processes = new List<Process>();
        private readonly ServiceApp _service;
        private bool _signInSet;

        public string ControllerUrl { get; }
        public string CaPath { get; }
        public string P12Path { get; }
        public string P12Password { get; }

        public StandInsFixture()
        {
            _root = FindRepositoryRoot();
            Directory.CreateDirectory(_folder);
            try
            {
                var config = Path.Combine(_folder, "controller.json");
                File.WriteAllText(config, ControllerConfig);
                var lines = StartStandIn("controller/controller.py", "ready", false,
                    "--state", Path.Combine(_folder, "controller"), "--port", "0", "--config", config);
                ControllerUrl = "https://127.0.0.1:" + Value(lines, "port");
                CaPath = Value(lines, "ca");
                var p12 = Value(lines, "p12").Split(new[] {" password="}, StringSplitOptions.None);
                P12Path = p12[0];
                P12Password = p12[1];
                StartTunService(Value(lines, "jwt_secret_file"));
                // Authentication certificates an earlier run left: the service would offer the first one named user1.
                RemoveCertificates(new[] {"My"}, certificate => certificate.Issuer.Contains(StandInIssuer));
                _service = StartHeadlessService();
                Assert.True(Configure(out var output, "reset", "-c") == 0, "reset -c: " + output);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (_service != null)
            {
                Configure(out _, "reset", "-c");
                _service.Stopping();
                _service.Dispose();
            }

            if (CaPath != null)
            {
                // While the tun stand-in still keeps other test runs waiting.
                var ca = new X509Certificate2(CaPath);
                RemoveCertificates(new[] {"My", "EvsaTix"}, certificate => IssuedBy(certificate, ca));
            }

            foreach (var process in _processes)
            {
                Stop(process);
                process.Dispose();
            }

            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// SIGTERM first, so that the tun stand-in removes its sockets; then SIGKILL.
        /// </summary>
        private static void Stop(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    using (var kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + process.Id) {UseShellExecute = false}))
                    {
                        kill.WaitForExit(5000);
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No kill command here.
            }

            if (!process.WaitForExit(5000))
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Runs the configurator's entry point with args; its console output is returned.
        /// </summary>
        public int Configure(out string output, params string[] args)
        {
            KeepTrackOfTheConfiguration(args);
            var writer = new StringWriter();
            var (previousOut, previousError) = (Console.Out, Console.Error);
            Console.SetOut(writer);
            Console.SetError(writer);
            try
            {
                return (int) typeof(GetOptions).Assembly.EntryPoint.Invoke(null, new object[] {args});
            }
            finally
            {
                Console.SetOut(previousOut);
                Console.SetError(previousError);
                output = writer.ToString();
            }
        }

        /// <summary>
        /// One control command to the tun stand-in; its answer line.
        /// </summary>
        public string Tun(string command)
        {
            var answer = Run("tun-service/tun_service.py", "--control", Path.Combine(_folder, "tun.control"), "--command", command);
            Assert.StartsWith("ok", answer);
            return answer;
        }

        /// <summary>
        /// What the tun stand-in holds: the deployment's id and each site's gateway session.
        /// </summary>
        public Deployment Deployed()
        {
            var status = Tun("status");
            var sites = Regex.Matches(status, @"(\w+): (\w+) via \S+ \((?:user \S+, claims ([^,]+), entitlement ([^,]+),)?[^)]*\)")
                .Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => (m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value));
            return (Regex.Match(status, @"^ok deploy ([^;]+);").Groups[1].Value, sites);
        }

        /// <summary>
        /// Polls every 200 ms, up to 30 s, until the service reports Connected and the gateways of
        /// both sites hold a session that passes the check; returns that deployment.
        /// </summary>
        public Deployment WaitUntilConnected(Func<Deployment, bool> check = null)
        {
            var deployment = Deployed();
            WaitUntil(() => (deployment = Deployed()).Sites.Count == 2 && deployment.Sites.Values.All(site => site.Status == "up") &&
                            (check == null || check(deployment)) && Configure(out var status, "get", "-s") == 0 && ShowsConnected(status),
                "the service to connect both sites");
            return deployment;
        }

        /// <summary>
        /// Signs the service in with user1's credentials unless it is still signed in that way;
        /// returns the deployment.
        /// </summary>
        public Deployment SignIn()
        {
            if (_signInSet)
            {
                return WaitUntilConnected();
            }

            var before = Deployed().Sites.Values.Select(site => site.Claims).ToList();
            Assert.Equal(0, Configure(out _, "set", "-o", ControllerUrl, "-e", CaPath, "-r", "local", "-u", "user1", "-p", Password));
            return WaitUntilConnected(now => !before.Contains(now.Sites["site1"].Claims));
        }

        /// <summary>
        /// Whether the stored configuration is still the one SignIn sets: a set that gives it all,
        /// or keeps it with only its own values; reset -c removes it.
        /// </summary>
        private void KeepTrackOfTheConfiguration(string[] args)
        {
            var own = new Dictionary<string, string>
                {["-o"] = ControllerUrl, ["-e"] = CaPath, ["-r"] = "local", ["-u"] = "user1", ["-p"] = Password};
            var given = Enumerable.Range(0, (args.Length - 1) / 2).ToDictionary(i => args[1 + 2 * i], i => args[2 + 2 * i]);
            if (args[0] == "set")
            {
                _signInSet = given.All(option => own.TryGetValue(option.Key, out var value) && value == option.Value) &&
                             (_signInSet || given.Count == own.Count);
            }

            _signInSet &= !(args[0] == "reset" && args.Contains("-c"));
        }

        public void WaitUntil(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > Patience)
                {
                    Configure(out var status, "get", "-s");
                    throw new TimeoutException($"Waited {Patience.TotalSeconds} s for {what}; get -s: {status}; tun: {Tun("status")}");
                }

                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Whether get -s printed the status Connected (all gateways).
        /// </summary>
        public static bool ShowsConnected(string output)
        {
            return Regex.IsMatch(output, @"^Connected\r?$", RegexOptions.Multiline);
        }

        /// <summary>
        /// The base64 DER of the CA in a PEM file.
        /// </summary>
        public static string Base64Der(string pemPath)
        {
            return Convert.ToBase64String(new X509Certificate2(pemPath).RawData);
        }

        /// <summary>
        /// The CA of another Controller stand-in, made in its own state folder.
        /// </summary>
        public string ForeignCa()
        {
            var lines = StartStandIn("controller/controller.py", "ready", false, "--state", Path.Combine(_folder, "foreign"), "--port", "0");
            return Base64Der(Value(lines, "ca"));
        }

        /// <summary>
        /// The steps of Program.RunApplication for HeadlessApplication; the ServiceApp is built
        /// as HeadlessApplication.Start builds it, and started without the foreground wait.
        /// </summary>
        private static ServiceApp StartHeadlessService()
        {
            var application = new HeadlessApplication();
            var options = new HeadlessOptions();
            application.SetupLog(options, options.GetParsedLogLevel());
            var upgradeRequired = application.UpgradeRequired();
            if (upgradeRequired)
            {
                application.PreMigration();
            }

            var configuration = application.CreateConfiguration();
            if (upgradeRequired)
            {
                application.PostMigration(configuration.SecureStorageBase);
            }

            Assert.False(application.CheckUpdateAvailable(configuration.VersionUpdateLogic));
            var service = new ServiceApp(configuration.ActionCenter,
                new PipeServerFactory("evsatix.headless.service", new List<PipeAccessRule> {PipeServerFactory.AdminAccessRule},
                    "evsatix.headless.service", true, null),
                configuration.ConfiguratorManager, configuration.LogicFactory);
            service.StartService();
            return service;
        }

        /// <summary>
        /// The pipe evsatixtun (like the service's pipe) is one per machine: while another test run
        /// holds it, this one waits, up to five minutes.
        /// </summary>
        private void StartTunService(string jwtSecretFile)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    StartStandIn("tun-service/tun_service.py", "listening", true,
                        "--jwt-secret-file", jwtSecretFile, "--control", Path.Combine(_folder, "tun.control"));
                    return;
                }
                catch (InvalidOperationException e) when (e.Message.Contains("in use") && watch.Elapsed < TimeSpan.FromMinutes(5))
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Starts a stand-in and returns its output up to the line containing readyText.
        /// </summary>
        private List<string> StartStandIn(string script, string readyText, bool onStandardError, params string[] args)
        {
            var process = Process.Start(PythonStart(script, args));
            _processes.Add(process);
            var reader = onStandardError ? process.StandardError : process.StandardOutput;
            var other = onStandardError ? process.StandardOutput : process.StandardError;
            var lines = new List<string>();
            var read = reader.ReadLineAsync();
            while (read.Wait(Patience) && read.Result != null)
            {
                lines.Add(read.Result);
                if (read.Result.Contains(readyText))
                {
                    other.ReadToEndAsync();
                    DrainInBackground(reader);
                    return lines;
                }

                read = reader.ReadLineAsync();
            }

            _processes.Remove(process);
            if (!process.WaitForExit(5000))
            {
                process.Kill();
            }

            throw new InvalidOperationException($"{script} did not start: {string.Join("\n", lines)} {other.ReadToEnd()}");
        }

        private static void DrainInBackground(StreamReader reader)
        {
            new Thread(() => reader.ReadToEnd()) {IsBackground = true}.Start();
        }

        private string Run(string script, params string[] args)
        {
            using (var process = Process.Start(PythonStart(script, args)))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit((int) Patience.TotalMilliseconds))
                {
                    process.Kill();
                }

                return output.Trim() + error.Result;
            }
        }

        private ProcessStartInfo PythonStart(string script, string[] args)
        {
            var start = new ProcessStartInfo("python3")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.Arguments = string.Join(" ", new[] {Path.Combine(_root, "stubs", script)}.Concat(args).Select(Quote));
            return start;
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string Value(IEnumerable<string> lines, string key)
        {
            var line = lines.FirstOrDefault(l => l.StartsWith(key + "="));
            Assert.True(line != null, $"the Controller stand-in printed no {key}= line");
            return line.Substring(key.Length + 1);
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

        /// <summary>
        /// Certificates that the service stored: the authentication certificate (`set -a`, store
        /// My), the trusted CA and the VPN certificates (store EvsaTix), each in Mono's store and in
        /// CertificateManager's alias files beside it.
        /// </summary>
        private static void RemoveCertificates(string[] storeNames, Func<X509Certificate2, bool> which)
        {
            foreach (var storeName in storeNames)
            {
                var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(which).ToList())
                {
                    store.Remove(certificate);
                }

                store.Close();
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaTix", "Certificates", storeName);
                foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.certificate") : new string[0])
                {
                    if (which(new X509Certificate2(File.ReadAllBytes(file), File.ReadAllText(file + ".password"))))
                    {
                        File.Delete(file);
                        File.Delete(file + ".password");
                    }
                }
            }
        }

        /// <summary>
        /// The CA itself, or a certificate whose authority key identifier is the CA's key.
        /// </summary>
        private static bool IssuedBy(X509Certificate2 certificate, X509Certificate2 ca)
        {
            var key = ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().First().SubjectKeyIdentifier;
            var authority = certificate.Extensions.Cast<X509Extension>().FirstOrDefault(extension => extension.Oid.Value == "2.5.29.35");
            return certificate.Thumbprint == ca.Thumbprint ||
                   authority != null && BitConverter.ToString(authority.RawData).Replace("-", "").Contains(key);
        }
    }
}
