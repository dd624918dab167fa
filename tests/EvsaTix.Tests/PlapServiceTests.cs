using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The jobs of the PLAP service, called as the logon screen's credential provider calls it on
    /// "evsatix.plap.service", with the session notices that Windows would send.
    /// </summary>
    public class PlapServiceTests : IClassFixture<PlapServiceFixture>
    {
        private readonly PlapServiceFixture _fixture;

        public PlapServiceTests(PlapServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Initializes and signs in as the credential provider does.
        /// </summary>
        private JToken SignIn(PlapServiceFixture.Connection service, string domain, string password)
        {
            // The first answer is either Initialized at once or Initializing, in which case
            // check_initialize is polled. Any other final value fails the assertion below.
            var status = service.Call("request_initialize", new { username = _fixture.User, domain }).Value<string>("status");
            if (status == "Initializing")
            {
                status = PlapServiceFixture.Poll(() => service.Call("check_initialize", new { username = _fixture.User, domain })["status"],
                    s => (string)s == "Initialized").Value<string>();
            }

            Assert.Equal("Initialized", status);
            // The success of request_login only says that the prompt was answered; the sign-in
            // outcome is read afterwards from get_login_status.
            Assert.True(service.Call("request_login", new { username = _fixture.User, domain, password }).Value<bool>("success"));
            return LoginStatus(service);
        }

        private static JToken LoginStatus(PlapServiceFixture.Connection service)
        {
            // Waiting is the only in-progress status, so the first other status returned (Success,
            // Error or OnboardingRequired) is the result.
            return PlapServiceFixture.Poll(() => service.Call("get_login_status"), s => (string)s["status"] != "Waiting");
        }

        private static void SignOut(PlapServiceFixture.Connection service)
        {
            Assert.True(service.Call("request_logout").Value<bool>("success"));
            // Logout first returns success, then get_status is polled until the connection reports
            // Idle.
            Assert.Equal("Idle", (string)PlapServiceFixture.Poll(() => service.Call("get_status")["status"], s => (string)s == "Idle"));
        }

        [Fact]
        public void SignsInConnectsAndReachesTheDomainControllerThenSignsOut()
        {
            // Port 0 lets the system choose a free port, and the open listener lets the LDAP check
            // connect.
            var ldap = new TcpListener(IPAddress.Loopback, 0);
            ldap.Start();
            try
            {
                using (var service = _fixture.Connect(_fixture.Plain))
                {
                    var domain = "127.0.0.1:" + ((IPEndPoint)ldap.LocalEndpoint).Port;
                    Assert.Equal("Success", (string)SignIn(service, domain, PlapServiceFixture.Password)["status"]);
                    var status = service.Call("get_status");
                    Assert.Equal("Connected", (string)status["status"]);
                    Assert.Empty(status["errors"]);
                    // The LDAP check can take several calls before it connects, so it is polled
                    // until success turns true.
                    Assert.True(PlapServiceFixture.Poll(() => service.Call("check_ldap_connection", new { forceKill = false })["success"], s => (bool)s).Value<bool>());
                    SignOut(service);
                }
            }
            finally
            {
                ldap.Stop();
            }
        }

        [Fact]
        public void ReportsAWrongPasswordAndAnUnreachableDomainController()
        {
            // Taking a free port and stopping its listener at once leaves a port where connections
            // are refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var domain = "127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (var service = _fixture.Connect(_fixture.Plain))
            {
                var login = SignIn(service, domain, "wrong");
                Assert.Equal("Error", (string)login["status"]);
                // The wrong password ends in Error with this message, and get_status lists that
                // message once among its errors.
                Assert.Equal("Authentication failed. Check your username and password.", (string)login["error"]);
                Assert.Equal(new[] { "Authentication failed. Check your username and password." }, service.Call("get_status")["errors"].Values<string>());
                // Eight checks 250 ms apart, about two seconds in all, must each fail because
                // nothing listens on the port.
                for (var i = 0; i < 8; i++)
                {
                    Assert.False(service.Call("check_ldap_connection", new { forceKill = false }).Value<bool>("success"));
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        [Fact]
        public void ForceKillStartsANewLdapCheckWhileTheLastOneRuns()
        {
            // With its one-place backlog taken, the listener leaves the next connection
            // unanswered, as a domain controller that does not answer.
            var ldap = new TcpListener(IPAddress.Loopback, 0);
            ldap.Start(0);
            using (var waiting = new TcpClient())
            {
                try
                {
                    waiting.Connect((IPEndPoint)ldap.LocalEndpoint);
                    using (var service = _fixture.Connect(_fixture.Plain))
                    {
                        SignIn(service, "127.0.0.1:" + ((IPEndPoint)ldap.LocalEndpoint).Port, "wrong");
                        // The first check hangs on the unanswered connection and reports false.
                        // With forceKill a new check starts while that one is still running, and
                        // it cannot succeed either.
                        Assert.False(service.Call("check_ldap_connection", new { forceKill = false }).Value<bool>("success"));
                        Assert.False(service.Call("check_ldap_connection", new { forceKill = true }).Value<bool>("success"));
                    }
                }
                finally
                {
                    ldap.Stop();
                }
            }
        }

        [Fact]
        public void KeepsNoUserSessionWhenItsUiCannotBeStarted()
        {
            var ui = Path.Combine(_fixture.Plain, "ui");
            // Removing the execute bit from the UI program makes the service's attempt to start it
            // fail.
            Process.Start("chmod", "-x " + ui)?.WaitForExit();
            try
            {
                using (var service = _fixture.Connect(_fixture.Plain))
                {
                    Assert.Equal("Success", (string)SignIn(service, _fixture.Domain, PlapServiceFixture.Password)["status"]);
                    // Deleting the helper notes first means their reappearance marks the helper
                    // run that this logon caused.
                    File.Delete(_fixture.HelperNotes);
                    SendSessionNotice($@"logon {_fixture.Domain}\{_fixture.User}");
                    // The UI is started as soon as the helper has ended.
                    PlapServiceFixture.Wait(() => File.Exists(_fixture.HelperNotes), "the helper");
                    // The pause gives the failed UI start time to happen. SignOut succeeding
                    // afterwards shows that no user session is keeping the connection.
                    System.Threading.Thread.Sleep(1000);
                    SignOut(service);
                }
            }
            finally
            {
                // Restores the execute bit and sends a logoff, so later tests on the shared
                // fixture start with no user session.
                Process.Start("chmod", "+x " + ui)?.WaitForExit();
                SendSessionNotice($@"logoff {_fixture.Domain}\{_fixture.User}");
                File.Delete(_fixture.HelperNotes);
            }
        }

        [Fact]
        public void EnrolsTheOtpWithTheRightPinAfterShowingTheBarcode()
        {
            using (var service = _fixture.Connect(_fixture.Otp))
            {
                var login = SignIn(service, _fixture.Domain, PlapServiceFixture.Password);
                Assert.Equal("OnboardingRequired", (string)login["status"]);
                // The barcode arrives as a Base64 bitmap. A BMP file begins with "BM", and the
                // little-endian 32-bit value at offset 2 is the total file size.
                var image = Convert.FromBase64String(login.Value<string>("onboardingImage"));
                Assert.Equal("BM", Encoding.ASCII.GetString(image, 0, 2));
                Assert.Equal(image.Length, BitConverter.ToInt32(image, 2));

                // The PIN is the current TOTP for the offered secret, computed the way an
                // authenticator app would.
                Assert.True(service.Call("request_onboarding", new { pin = Totp(login.Value<string>("onboardingSecret")) }).Value<bool>("success"));
                Assert.Equal("Success", (string)LoginStatus(service)["status"]);
                SignOut(service);
            }
        }

        [Fact]
        public void HandsTheConnectionToTheUsersSessionUntilLogoffOrStop()
        {
            using (var service = _fixture.Connect(_fixture.Plain))
            {
                // The domain is lowercased for sign-in and uppercased in the logon notice, so the
                // service must match users ignoring case. The notice for a different user must be
                // ignored.
                Assert.Equal("Success", (string)SignIn(service, _fixture.Domain.ToLowerInvariant(), PlapServiceFixture.Password)["status"]);
                SendSessionNotice($@"logon SOMEONE\else");
                SendSessionNotice($@"logon {_fixture.Domain.ToUpperInvariant()}\{_fixture.User}");
                // The UI writes "answered" into its notes once the service has served it.
                PlapServiceFixture.Wait(() => File.Exists(_fixture.UiNotes) && File.ReadAllText(_fixture.UiNotes).Contains("answered"), "the UI to be served");
                // The helper notes hold a single line, so the helper ran exactly once, as "utility
                // -w".
                Assert.Equal("utility -w\n", File.ReadAllText(_fixture.HelperNotes));
                // The first line of the UI notes is split on spaces: field 1 is the UI's process
                // id and field 2 must be "--plap".
                var started = File.ReadAllLines(_fixture.UiNotes).First().Split(' ');
                Assert.Equal("--plap", started[2]);
                // While the user's session holds the connection, request_logout is refused.
                Assert.False(service.Call("request_logout").Value<bool>("success"));

                // A logoff notice makes the service end the UI process and return the connection
                // to Idle.
                SendSessionNotice($@"logoff {_fixture.Domain}\{_fixture.User}");
                PlapServiceFixture.Wait(() => !Process.GetProcesses().Any(p => p.Id == int.Parse(started[1])), "the UI to be ended");
                Assert.Equal("Idle", (string)PlapServiceFixture.Poll(() => service.Call("get_status")["status"], s => (string)s == "Idle"));

                // Deleting the UI notes means the next wait only sees a UI started by the new
                // logon.
                File.Delete(_fixture.UiNotes);
                Assert.Equal("Success", (string)SignIn(service, _fixture.Domain, PlapServiceFixture.Password)["status"]);
                SendSessionNotice($@"logon {_fixture.Domain}\{_fixture.User}");
                PlapServiceFixture.Wait(() => File.Exists(_fixture.UiNotes) && File.ReadAllText(_fixture.UiNotes).Contains("answered"), "the UI to be served again");
            }

            // Restarts the service on the plain setup once this test ends.
            _fixture.Restart(_fixture.Plain);
        }

        [Fact]
        public void ServesTheConfiguratorWithoutTheAuthenticationSettings()
        {
            using (var service = _fixture.Connect(_fixture.Plain))
            {
                Assert.True(service.Call("check_config").Value<bool>("success"));
                var configs = service.Call("get_config")["configs"];
                // Only the Controller URL, identity provider and trusted certificate path are
                // listed, sorted here so their order does not matter, and each must be configured.
                Assert.Equal(new[] { "controllerurl", "identityprovider", "trustedcertificatepath" }, configs.Select(c => (string)c["type"]).OrderBy(t => t));
                Assert.All(configs, config => Assert.True(config.Value<bool>("configured")));
            }
        }

        private void SendSessionNotice(string notice)
        {
            using (var socket = _fixture.Connect(_fixture.Plain, "evsatix.sessions"))
            {
                socket.Send(notice);
            }
        }

        /// <summary>
        /// The code an authenticator app shows for the secret (RFC 6238: SHA-1, 6 digits, 30 s).
        /// </summary>
        private static string Totp(string secret)
        {
            // Base32 decoding: each character becomes the 5-bit binary form of its index in the
            // alphabet, so 'A' gives "00000" and '7' gives "11111". Trailing "=" padding is
            // dropped first.
            var bits = string.Concat(secret.TrimEnd('=').Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            // The bit string is cut into whole bytes and any leftover bits are discarded; for
            // example, 16 characters give 80 bits, which make 10 bytes.
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            // The counter is the number of 30-second steps since the Unix epoch; for example, at
            // 95 seconds it is 3.
            var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            // BitConverter uses the machine's byte order. Reversing gives the big-endian counter
            // the standard expects on little-endian hardware.
            Array.Reverse(counter);
            var hash = new System.Security.Cryptography.HMACSHA1(key).ComputeHash(counter);
            // Dynamic truncation: the low four bits of the last of the 20 HMAC-SHA1 bytes give an
            // offset from 0 to 15, so offset+3 always stays inside the hash.
            var offset = hash[19] & 0x0F;
            // Masking the top bit leaves a 31-bit positive number, and the remainder by 1000000
            // keeps its last six digits.
            var code = ((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000;
            // "D6" pads with leading zeros, so 4217 becomes "004217".
            return code.ToString("D6");
        }
    }
}
