/*
 * Shared test helpers. Jwt builds tokens shaped like the Controller's, with a fixed header and
 * third segment and with times relative to now. TestCa makes a CA once per run with the openssl
 * command line in a private temp folder. FakeController answers scripted HTTP calls on a free
 * loopback port and records every call. MemoryStorage, TestSettings and NoDeviceClaims implement
 * the client interfaces in memory. The first use of any TestCa member runs openssl, so openssl
 * must be on the PATH.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;

namespace EvsaTix.Tests
{
    // JWTs as the Controller issues them (header.payload.signature, base64url).
    internal static class Jwt
    {
        /// <summary>
        /// Seconds since the Unix epoch as a double plus the offset, so Now(3600) is an exp one
        /// hour ahead.
        /// </summary>
        public static double Now(double offsetSeconds = 0) =>
            (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + offsetSeconds;

        /// <summary>
        /// The third segment is constant text, never computed from the header and payload.
        /// </summary>
        public static string Make(object payload) =>
            Part("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." + Part(JsonConvert.SerializeObject(payload)) + ".c2ln";

        public static string Claims(string jti, double expiresIn) =>
            Make(new { jti, distinguishedName = "CN=user1", username = "user1", iat = Now(), exp = Now(expiresIn) });

        public static string Entitlement(string jti, string site, double expiresIn) =>
            Make(new
            {
                jti, iat = Now(), exp = Now(expiresIn),
                site = new { id = site, name = site, gateways = new[] { new { name = site + "-gw", vpndUrl = "https://" + site + ".example:443", vpnProtocol = "Tls", weight = 1 } } }
            });

        /// <summary>
        /// Base64url form: '=' padding is dropped, '+' becomes '-' and '/' becomes '_', so base64
        /// "ab+/c=" becomes "ab-_c".
        /// </summary>
        private static string Part(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // The openssl command line, and a small CA made with it once per test run.
    internal static class TestCa
    {
        /// <summary>
        /// The GUID makes each run's folder unique, so concurrent runs do not overwrite each
        /// other's CA.
        /// </summary>
        public static readonly string Directory = Path.Combine(Path.GetTempPath(), "evsatix-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string PemPath = Path.Combine(Directory, "ca.pem");
        public static readonly string KeyPath = Path.Combine(Directory, "ca.key");
        public static readonly string DerPath = Path.Combine(Directory, "ca.der");
        public static readonly string Base64Der;

        static TestCa()
        {
            System.IO.Directory.CreateDirectory(Directory);
            // Registered for both domain unload and process exit; the Exists check makes the
            // second call do nothing.
            EventHandler remove = (sender, args) =>
            {
                if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, true);
            };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
            // Self-signed P-256 CA with an unencrypted key, subject "Test CA", valid for two days.
            OpenSsl("req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256", "-nodes", "-keyout", KeyPath,
                "-subj", "/CN=Test CA", "-days", "2", "-out", PemPath);
            OpenSsl("x509", "-in", PemPath, "-outform", "DER", "-out", DerPath);
            // Base64Der is the form tests compare against; loading from either the PEM or the DER
            // path yields this value.
            Base64Der = Convert.ToBase64String(File.ReadAllBytes(DerPath));
        }

        public static string OpenSsl(params string[] args)
        {
            // Each argument is wrapped in quotes, so temp paths containing spaces stay single
            // arguments.
            var start = new ProcessStartInfo("openssl", string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously while standard output is read, so a
                // full error pipe cannot stall openssl.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                // A run longer than 30 s or a nonzero exit throws with openssl's standard error
                // text.
                if (!process.WaitForExit(30000) || process.ExitCode != 0)
                {
                    throw new InvalidOperationException("openssl " + args[0] + " failed: " + error.Result);
                }

                return output;
            }
        }
    }

    // The Controller's side of the REST calls: answers each "METHOD /path" as a test set it (404
    // otherwise) and records the calls with their JSON bodies.
    internal sealed class FakeController : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keyed by "METHOD /path"; a concurrent dictionary because tests set routes while Serve
        /// reads them on another thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, Func<JObject, (int, object)>> _routes = new ConcurrentDictionary<string, Func<JObject, (int, object)>>();
        private readonly List<string> _calls = new List<string>();

        public FakeController()
        {
            // Binding port 0 makes the OS choose a free port, which is released and then handed to
            // HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            // Serve runs on the thread pool until Dispose closes the listener.
            Task.Run(() => Serve());
            // Every FakeController answers the status call with apiVersion 4, which a first pass
            // needs to connect.
            On("GET /api/status", 200, new { apiVersion = 4 });
        }

        public Uri Url { get; }
        public List<JObject> Bodies { get; } = new List<JObject>();

        public void On(string call, int status, object body = null) => On(call, _ => (status, body));
        /// <summary>
        /// A later On for the same call replaces the earlier answer.
        /// </summary>
        public void On(string call, Func<JObject, (int, object)> answer) => _routes[call] = answer;
        public void Dispose() => _listener.Close();

        public List<string> TakeCalls()
        {
            lock (_calls)
            {
                // Copying and clearing under the lock gives each caller only the calls since the
                // previous take.
                var calls = _calls.ToList();
                _calls.Clear();
                return calls;
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once the listener is closed, which ends the loop.
                    return;
                }

                // AbsolutePath leaves out the query string, so routes match on method and path
                // only.
                var call = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                var text = new StreamReader(context.Request.InputStream).ReadToEnd();
                // An empty request body becomes an empty JObject, so routes always receive an
                // object.
                var body = text.Length == 0 ? new JObject() : JObject.Parse(text);
                lock (_calls)
                {
                    _calls.Add(call);
                    // Calls and bodies are added under the same lock, so their indexes line up.
                    Bodies.Add(body);
                }

                // A call with no route gets 404 and a message body.
                var (status, answer) = _routes.TryGetValue(call, out var route) ? route(body) : (404, new { message = "no such call" });
                // A null answer is sent as an empty JSON object.
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer ?? new object()));
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// Keeps values in one dictionary with a prefix per kind ("ca:", "next:", "p12:", "cookie:"),
    /// so a hostname and a certificate name never collide. Missing keys fetch as null,
    /// VerifyCertificate always returns false, and the SPA config and migration calls do nothing.
    /// </summary>
    internal sealed class MemoryStorage : ISecureStorage
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public Credentials Credentials { get; set; }
        public List<SecureCertificate> AuthenticationCertificates { get; } = new List<SecureCertificate>();

        public bool Available() => true;
        public void StoreCredentials(Credentials credentials) => Credentials = credentials;
        public Credentials FetchCredentials() => Credentials;
        public void RemoveCredentials() => Credentials = null;
        public List<SecureCertificate> FetchAuthenticationCertificates() => AuthenticationCertificates;
        public void StoreOnBoardingCookie(string key, string value) => _values["cookie:" + key] = value;
        public string FetchOnBoardingCookie(string key) => Get("cookie:" + key);
        public void StoreCaCertificate(string hostname, string certificate) => _values["ca:" + hostname] = certificate;
        public string FetchCaCertificate(string hostname) => Get("ca:" + hostname);
        public void RemoveCaCertificate(string hostname) => _values.Remove("ca:" + hostname);
        public bool VerifyCertificate(string certificate) => false;
        public void StoreNextCaCertificate(string hostname, string certificate) => _values["next:" + hostname] = certificate;
        public string FetchNextCaCertificate(string hostname) => Get("next:" + hostname);
        public void MigrateNextCaCertificate(string hostname, string previousPrefix, string nextPrefix) { }
        public void StoreClientCertificate(string name, string p12) => _values["p12:" + name] = p12;
        public string FetchClientCertificate(string name) => Get("p12:" + name);
        public void RemoveClientCertificate(string name) => _values.Remove("p12:" + name);
        public string GetSpaConfig() => null;
        public void StoreSpaConfig(string config) { }
        public void ClearSpaConfig() { }
        public void Wipe() => _values.Clear();

        private string Get(string key) => _values.TryGetValue(key, out var value) ? value : null;
    }

    internal sealed class TestSettings : ISettingsManager
    {
        /// <summary>
        /// Reports a service by default and uses the system temp folder for scripts.
        /// </summary>
        public bool IsService { get; set; } = true;
        public TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;
        public bool AutoStart { get; set; }
        public Uri ControllerUrl { get; set; }
        public byte[] SelectedProvider { get; set; }
        public string PreferredProvider { get; set; }
        public string PreferredAuthenticationCertificateName { get; set; }
        public bool DefaultRememberMe { get; set; }
        public bool HasPendingVersionUpdate { get; set; }
        public bool ShowUpdateSuccess { get; set; }
        public string ManagedAppConfig { get; set; }
        public string ScriptsPath => Path.GetTempPath();
        public void Wipe() { }
    }

    // Device claims come from scripts and system queries; here there are none.
    internal sealed class NoDeviceClaims : IUntrustedClaimsHandler
    {
        /// <summary>
        /// Counts StartScheduledDeviceClaimUpdate calls; the claims token is always null and the
        /// update event is never raised.
        /// </summary>
        public int ScheduledUpdates { get; private set; }
        public UntrustedClaimsToken UntrustedClaimsToken => null;
        public event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;
        public void AddReasonClaim(string claimSuffix, string value) { }

        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) { }

        public void StartScheduledDeviceClaimUpdate() => ScheduledUpdates++;
        public void CleanUp() { }
    }
}
