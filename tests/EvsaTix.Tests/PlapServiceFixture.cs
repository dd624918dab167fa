using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// Two `EvsaTix.exe plap` services, each configured as the configurator would, for its
    /// own Controller stand-in (the second demands OTP enrolment) and run beside its own tun
    /// service in a folder that is its TMPDIR (its pipes), HOME, USER (its keychain file) and
    /// MONO_REGISTRY_PATH (the UI and helper it starts), so they share nothing with other
    /// services. The UI and the `utility -w` helper are scripts that note how they were started;
    /// the UI connects to "evsatix.plap.ui".
    /// </summary>
    public class PlapServiceFixture : IDisposable
    {
        public const string Password = "secret";
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

        private readonly List<Process> _processes = new List<Process>();
        private readonly Dictionary<string, Process> _services = new Dictionary<string, Process>();
        private readonly Dictionary<string, JObject> _configurations = new Dictionary<string, JObject>();
        private readonly string _root;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "plap-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// The account the UI runs as, which Mono names with the machine's domain on the UI pipe.
        /// </summary>
        public string User { get; } = Environment.UserName;
        public string Domain { get; } = Environment.UserDomainName;
        public string Plain => Path.Combine(_folder, "plain");
        public string Otp => Path.Combine(_folder, "otp");
        public string UiNotes => Path.Combine(Plain, "ui.notes");
        public string HelperNotes => Path.Combine(Plain, "helper.notes");

        public PlapServiceFixture()
        {
            _root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(_root, "EvsaTix.slnx")))
            {
                _root = Path.GetDirectoryName(_root);
            }

            try
            {
                var users = $@"""users"": [{{""username"": ""{User}"", ""password"": ""{Password}""}}], ""jwtSecret"": ""plap-test""";
                var plain = StartController(Plain, users);
                var otp = StartController(Otp, users + @", ""otpEnrollment"": true");
                WriteScript("helper", $"open('{HelperNotes}', 'a').write(' '.join(sys.argv[1:]) + '\\n')");
                WriteScript("ui", $@"open('{UiNotes}', 'a').write('started %d %s\n' % (os.getpid(), ' '.join(sys.argv[1:])))
s = socket.socket(socket.AF_UNIX)
s.connect(os.path.join(os.environ['TMPDIR'], 'CoreFxPipe_evsatix.plap.ui'))
s.sendall(b'{{""jsonrpc"":""2.0"",""method"":""ready"",""params"":{{}},""id"":1}}\n')
for line in s.makefile():
    open('{UiNotes}', 'a').write('answered\n')");
                StartService(Plain, plain());
                StartService(Otp, otp());
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            foreach (var process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit(5000);
            }

            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// A connection to a service's pipe, as the credential provider keeps one.
        /// </summary>
        public Connection Connect(string service, string pipe = "evsatix.plap.service")
        {
            return new Connection(Path.Combine(service, "CoreFxPipe_" + pipe));
        }

        /// <summary>
        /// Asks until done holds or the patience runs out; returns the last answer.
        /// </summary>
        public static JToken Poll(Func<JToken> ask, Func<JToken, bool> done)
        {
            var watch = Stopwatch.StartNew();
            var answer = ask();
            while (!done(answer) && watch.Elapsed < Patience)
            {
                Thread.Sleep(250);
                answer = ask();
            }

            return answer;
        }

        public static void Wait(Func<bool> done, string what)
        {
            Assert.True((bool)Poll(() => done(), answer => (bool)answer), "Waited in vain for " + what);
        }

        private void WriteScript(string name, string body)
        {
            var path = Path.Combine(Plain, name);
            File.WriteAllText(path, "#!/usr/bin/env python3\nimport os, socket, sys\n" + body + "\n");
            Process.Start("chmod", "+x " + path)?.WaitForExit();
        }

        private Func<JObject> StartController(string folder, string config)
        {
            Directory.CreateDirectory(Path.Combine(folder, "home"));
            File.WriteAllText(Path.Combine(folder, "controller.json"), "{" + config + "}");
            var lines = Start(folder, "python3", $"stubs/controller/controller.py --state {folder}/controller --port 0 --config {folder}/controller.json", "ready", false);
            return () =>
            {
                var found = lines();
                string Value(string key) => found.First(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
                return new JObject { ["controllerurl"] = "https://127.0.0.1:" + Value("port"), ["trustedCertificatePath"] = Value("ca"), ["identityProvider"] = "local" };
            };
        }

        /// <summary>
        /// Starts the service with its UI and helper paths, configures it and waits until it asks
        /// for credentials.
        /// </summary>
        private void StartService(string folder, JObject configuration)
        {
            var uninstall = Path.Combine(folder, "registry", "LocalMachine", "software", "microsoft", "windows", "currentversion", "uninstall", "evsatix");
            Directory.CreateDirectory(uninstall);
            File.WriteAllText(Path.Combine(uninstall, "values.xml"), $@"<values>
<value name=""ExecutableLocation"" type=""string"">{Path.Combine(Plain, "ui")}</value>
<value name=""ExecutableServiceLocation"" type=""string"">{Path.Combine(Plain, "helper")}</value>
</values>");
            Start(folder, "python3", "stubs/tun-service/tun_service.py --jwt-secret plap-test", "listening");
            _configurations[folder] = configuration;
            StartService(folder);
        }

        /// <summary>
        /// Stops a service with SIGTERM, as a foreground service is stopped, fails unless it ends
        /// within seconds, then starts and configures it again.
        /// </summary>
        public void Restart(string folder)
        {
            Process.Start("kill", "-TERM " + _services[folder].Id)?.WaitForExit();
            Assert.True(_services[folder].WaitForExit(10000), "The PLAP service did not end on SIGTERM");
            File.Delete(Path.Combine(folder, "CoreFxPipe_evsatix.plap.service"));
            StartService(folder);
        }

        private void StartService(string folder)
        {
            var configuration = _configurations[folder];
            Start(folder, "mono", "bin/EvsaTix.exe plap", null);
            _services[folder] = _processes.Last();
            Wait(() => File.Exists(Path.Combine(folder, "CoreFxPipe_evsatix.plap.service")), "the PLAP service's pipe");
            using (var service = Connect(folder))
            {
                Assert.True(service.Call("send_config", new[] { configuration }).Value<bool>("success"));
                service.Call("request_initialize", new { username = User, domain = Domain });
                Assert.Equal("Initialized", (string)Poll(() => service.Call("check_initialize", new { username = User, domain = Domain })["status"], s => (string)s == "Initialized"));
            }
        }

        /// <summary>
        /// Starts a program from the repository root in the given folder's environment; with a
        /// ready line, the returned call waits for it and gives the lines printed until then.
        /// </summary>
        private Func<List<string>> Start(string folder, string program, string arguments, string ready, bool wait = true)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = _root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["TMPDIR"] = folder;
            start.EnvironmentVariables["HOME"] = Path.Combine(folder, "home");
            start.EnvironmentVariables["USER"] = "plap-" + Path.GetFileName(_folder) + Path.GetFileName(folder);
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            var lines = new List<string>();
            var seen = new ManualResetEventSlim(ready == null);
            var process = Process.Start(start);
            _processes.Add(process);
            DataReceivedEventHandler read = (sender, e) =>
            {
                lock (lines)
                {
                    lines.Add(e.Data ?? "");
                }

                if (e.Data != null && e.Data.Contains(ready ?? "\0"))
                {
                    seen.Set();
                }
            };
            process.OutputDataReceived += read;
            process.ErrorDataReceived += read;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Func<List<string>> result = () =>
            {
                Assert.True(seen.Wait(Patience), $"{arguments} did not start: {string.Join("\n", lines)}");
                lock (lines)
                {
                    return lines.ToList();
                }
            };
            if (wait)
            {
                result();
            }

            return result;
        }

        /// <summary>
        /// JSON-RPC 2.0 over the Unix socket that Mono makes of a named pipe, one JSON text per line.
        /// </summary>
        public sealed class Connection : IDisposable
        {
            private readonly Socket _socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            private readonly StreamReader _reader;
            private int _id;

            public Connection(string path)
            {
                _socket.Connect(new UnixEndPoint(path));
                _reader = new StreamReader(new NetworkStream(_socket), Encoding.UTF8);
            }

            public void Dispose()
            {
                _socket.Dispose();
            }

            public void Send(string line)
            {
                _socket.Send(Encoding.UTF8.GetBytes(line + "\n"));
            }

            /// <summary>
            /// The result; a JSON-RPC error fails the test.
            /// </summary>
            public JToken Call(string method, object parameters = null)
            {
                Send(new JObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = JToken.FromObject(parameters ?? new { }), ["id"] = ++_id }.ToString(Formatting.None));
                while (true)
                {
                    var answer = JObject.Parse(_reader.ReadLine() ?? throw new IOException("The service closed the pipe"));
                    if (answer.Value<int?>("id") == _id)
                    {
                        Assert.Null(answer["error"]);
                        return answer["result"];
                    }
                }
            }
        }

        private sealed class UnixEndPoint : EndPoint
        {
            private readonly string _path;

            public UnixEndPoint(string path)
            {
                _path = path;
            }

            public override AddressFamily AddressFamily => AddressFamily.Unix;

            public override SocketAddress Serialize()
            {
                var path = Encoding.UTF8.GetBytes(_path);
                var address = new SocketAddress(AddressFamily.Unix, path.Length + 3);
                for (var i = 0; i < path.Length; i++)
                {
                    address[2 + i] = path[i];
                }

                return address;
            }

            public override EndPoint Create(SocketAddress address) => this;
        }
    }
}
