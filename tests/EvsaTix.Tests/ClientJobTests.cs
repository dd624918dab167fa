using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The jobs of `client`, each for a user with nothing stored, driven by a GUI on the UI pipe
    /// against the Controller, tun, browser and updater stand-ins.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public class ClientJobTests
    {
        private readonly ClientStandIns _standIns;

        public ClientJobTests(ClientStandIns standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public void SignsInWithCredentialsListsTheEntitlementsAndEndsWithTheGui()
        {
            using (var client = new ClientSession(_standIns))
            {
                // SignIn goes through the whole login against the plain Controller.
                client.SignIn(_standIns.ControllerUrl);
                var status = client.Sender.GetAppStatus();
                Assert.Equal("Ada User", status.User.Name);
                Assert.Equal("Local users", status.IdentityProviderName);
                // Of the entitlement groups, only the one for site1 is checked. It must hold
                // exactly one entitlement, named after its address range.
                Assert.Equal("10.10.0.0/16", Assert.Single(Assert.Single(status.Entitlements, e => e.SiteName == "site1").Entitlements).DisplayName);
                // CloseGui ends the GUI side, and the client is expected to exit with code 0.
                Assert.Equal(0, client.CloseGui());
            }
        }

        [Fact]
        public void ShowsAWrongPasswordOnTheCredentialsTask()
        {
            using (var client = new ClientSession(_standIns))
            {
                client.ChooseProvider(_standIns.ControllerUrl, "Local users");
                // The failed login brings the same credentials task back, now carrying the error
                // text.
                client.Answer("credentials", new {username = "user1", password = "wrong"});
                Assert.Equal("Authentication failed. Check your username and password.", (string) client.WaitForTask("credentials")["credentialsErrorMessage"]);
                // A second answer with the right password still completes the sign-in from that
                // same task.
                client.Answer("credentials", new {username = "user1", password = "secret"});
                client.WaitFor(model => model.Status == "connected", "status connected");
            }
        }

        [Fact]
        public void StartsTheSignInAgainOnALogoutAtTheCredentialsTask()
        {
            using (var client = new ClientSession(_standIns))
            {
                client.ChooseProvider(_standIns.ControllerUrl, "Local users");
                client.WaitForTask("credentials");
                // The logout is sent while the credentials task is open, with a null reason.
                client.Call<object>("logout", new {reason = (string) null});
                // The login waits for this answer; the logout then discards it and starts the sign-in again.
                var discarded = client.Answer("credentials", new {username = "user1", password = "secret"});
                // A second credentials task with a new id shows the sign-in really began again.
                Assert.NotEqual((string) discarded["id"], (string) client.Answer("credentials", new {username = "user1", password = "secret"})["id"]);
                client.WaitFor(model => model.Status == "connected", "status connected");
            }
        }

        [Fact]
        public void KeepsAnOldConfigurationThatCouldNotBeMoved()
        {
            var user = _standIns.NewUser();
            var old = Path.Combine(_standIns.Home(user), ".local", "share", "Torlavio");
            foreach (var name in new[] {"EvsaTix_Service.exe_Url_a", "EvsaTix_SDP_Service.exe_Url_b"})
            {
                Directory.CreateDirectory(Path.Combine(old, name, "1.0.0.0"));
                File.WriteAllText(Path.Combine(old, name, "1.0.0.0", "user.config"), name);
            }

            // The client moves them before it serves its UI pipe. Both hold the same version's
            // file, so the second cannot be copied where the first went and stays.
            using (new ClientSession(_standIns, user))
            {
                // One of the two folders moved and the other stayed behind.
                Assert.Single(Directory.GetDirectories(old));
            }
        }

        [Fact]
        public void SignsInWithTheUsersCertificate()
        {
            var user = _standIns.NewUser();
            // Where CertificateManager keeps the user's certificates: the PKCS#12 and its password.
            var personal = Path.Combine(_standIns.Home(user), ".config", "EvsaTix", "Certificates", "My");
            // The file is named from the certificate's thumbprint, read from the PKCS#12 with the
            // password evsatix.
            var file = Path.Combine(personal, new X509Certificate2(_standIns.P12Path, "evsatix").Thumbprint + ".certificate");
            Directory.CreateDirectory(personal);
            File.Copy(_standIns.P12Path, file);
            File.WriteAllText(file + ".password", "evsatix");
            using (var client = new ClientSession(_standIns, user))
            {
                client.ChooseProvider(_standIns.ControllerUrl, "Certificate");
                // The certificate task lists exactly one certificate, shown as user1.
                Assert.Equal(new[] {"user1"}, client.WaitForTask("certificate")["certificates"].ToObject<string[]>());
                // The answer picks the certificate by its index in that list.
                client.Answer("certificate", new {selectedCertificateIndex = 0});
                client.WaitFor(model => model.Status == "connected", "status connected");
            }
        }

        [Fact]
        public void SignsInAtTheIdentityProviderWithSaml()
        {
            using (var client = new ClientSession(_standIns))
            {
                client.ChooseProvider(_standIns.ControllerUrl, "Single sign-on");
                client.Answer("saml", new { });
                client.WaitFor(model => model.Status == "connected" && model.User.Name == "Ada User", "status connected");
            }
        }

        [Fact]
        public void OnBoardsTheDeviceWithTheOtpTheControllerDemands()
        {
            using (var client = new ClientSession(_standIns))
            {
                // The second Controller has otpEnrollment set, so after the password it demands
                // on-boarding with a one-time code.
                client.ChooseProvider(_standIns.OnBoardingControllerUrl, "Local users");
                client.Answer("credentials", new {username = "user1", password = "secret"});
                // The task exposes the base32 secret, and Totp turns it into the current code just
                // as an authenticator app would.
                var secret = (string) client.WaitForTask("onBoardingOtp")["secret"];
                client.Answer("onBoardingOtp", new {otp = ClientStandIns.Totp(secret)});
                client.WaitFor(model => model.Status == "connected", "status connected");
            }
        }

        [Fact]
        public void AnswersTheGatewaysRemediesThroughTheirTasks()
        {
            using (var client = new ClientSession(_standIns))
            {
                client.SignIn(_standIns.ControllerUrl);
                _standIns.Tun($"otp site1 provider={ClientStandIns.LocalProviderId} Enter your one-time password");
                // Answering otpInformation yields the secret, and the otp task that follows takes
                // the code computed from it.
                var secret = (string) client.Answer("otpInformation", new { })["secret"];
                AssertDone(client, client.Answer("otp", new {pin = ClientStandIns.Totp(secret)}));

                // Each push names a gateway, a remedy and its JSON parameters. actionIdentifier
                // tells the pushed actions apart.
                _standIns.Tun("push site1 on_reason {\"message\": \"Why?\", \"claimSuffix\": \"reason\", \"actionIdentifier\": \"r1\"}");
                AssertDone(client, client.Answer("reason", new {reason = "maintenance"}));

                _standIns.Tun("push site1 on_password_authentication {\"message\": \"Again\", \"claimSuffix\": \"pw\", \"providerId\": \"" +
                              ClientStandIns.LocalProviderId + "\", \"actionIdentifier\": \"p1\"}");
                AssertDone(client, client.Answer("enterPasswordCredentials", new {password = "secret"}));

                _standIns.Tun("push site1 on_display_message {\"message\": \"Maintenance tonight\", \"actionIdentifier\": \"m1\"}");
                AssertDone(client, client.Answer("display_message", new { }));
                // The log tells of each remedy, never of the password given.
                Assert.DoesNotContain("secret", client.Output);
            }
        }

        [Fact]
        public void ServesTheUiCallsAndEndsOnShutdown()
        {
            using (var client = new ClientSession(_standIns))
            {
                client.SignIn(_standIns.ControllerUrl);
                // getStatus is a direct UI call whose status field mirrors the model.
                Assert.Equal("connected", (string) client.Call<JObject>("getStatus")["status"]);

                _standIns.Tun("push site1 on_display_message {\"message\": \"Cancel me\", \"actionIdentifier\": \"m2\"}");
                // The display_message task is cancelled by its id, and the test then waits until
                // no such task remains.
                client.Call<object>("cancelTask", new {id = (string) client.WaitForTask("display_message")["id"]});
                client.WaitFor(model => !model.Tasks.OfType<JObject>().Any(t => (string) t["type"] == "display_message"), "the task to go");

                client.Call<object>("setLogLevel", new {logLevel = "trace"});
                client.Call<object>("setAutoStart", new {autostart = false});
                Assert.False((bool) client.Call<JObject>("getStatus")["settings"]["autoStart"]);
                // Trace lines appear in the client's log once the level is set.
                Assert.Contains("[TRACE]", client.Output);
                client.Call<object>("setLocale", new {locale = "en"});

                // Without the wiped data the sign-in starts again from the controller URL.
                client.Call<object>("wipeData");
                client.Call<object>("logout", new {reason = (string) null});
                // A null inputtedControllerUrl shows that no controller URL was kept.
                Assert.Null((string) client.WaitForTask("controllerUrl")["inputtedControllerUrl"]);
                Assert.Equal("idle", client.Model.Status);
                client.Call<object>("shutdown");
                // The shutdown call ends the client process, which must exit with code 0.
                Assert.Equal(0, client.WaitForExit());
            }
        }

        [Fact]
        public void OffersAClientUpdateAndHandsItToTheUpdaterOnConfirmation()
        {
            using (var updater = new UpdaterServiceStandIn(_standIns.PipePath("evsatix.updater.service")))
            {
                string user;
                using (var client = new ClientSession(_standIns))
                {
                    user = client.User;
                    client.SignIn(_standIns.ControllerUrl);
                    // The first answer only acknowledges the offer. The state goes to Informed and
                    // the model reports a pending update.
                    Assert.Equal("Informed", (string) client.Answer("client_new_update", new { })["updateState"]);
                    Assert.True(client.Model.HasPendingVersionUpdate);
                    // Confirmed counts down before it starts; answering it starts at once.
                    Assert.Equal("Confirmed", (string) client.Answer("client_new_update", new { })["updateState"]);
                    // TryTake waits up to 30 seconds for the path the client passed to the
                    // updater.
                    Assert.True(updater.Paths.TryTake(out var path, 30000), "no update request");
                    // The updater gets a rooted path to a copy with the same contents as the
                    // installer the Controller points to.
                    Assert.Equal(File.ReadAllText(_standIns.InstallerPath), File.ReadAllText(path));
                    Assert.True(Path.IsPathRooted(path));
                }

                // After the reinstall the user's client starts again and tells of the success.
                using (var client = new ClientSession(_standIns, user))
                {
                    Assert.Equal("Succeeded", (string) client.Answer("client_new_update", new { })["updateState"]);
                    // After success is acknowledged, the update task must leave the model.
                    client.WaitFor(model => !model.Tasks.OfType<JObject>().Any(t => (string) t["type"] == "client_new_update"), "the task to go");
                }
            }
        }

        /// <summary>
        /// The remedy's task reports success, or is gone.
        /// </summary>
        private static void AssertDone(ClientSession client, JObject task)
        {
            // The filter keeps only the task with this id. All is true for an empty sequence, so a
            // task that is gone counts as done.
            client.WaitFor(model => model.Tasks.OfType<JObject>().Where(t => (string) t["id"] == (string) task["id"])
                .All(t => (bool) t["showSuccessfulCheck"] && !(bool) t["hasError"]), $"task {task["type"]} to succeed");
        }
    }
}
