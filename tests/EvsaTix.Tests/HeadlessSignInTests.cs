/*
 * Checks end to end how the headless service signs in and keeps its sessions. The tests read the
 * deployed sites back through Deployed and look for new claims, entitlements or deployment ids.
 * Tun sends the gateway side commands that take a site down, renew tokens, remove a session or
 * break the pipe, and each test then waits for the service to recover. Since the collection shares
 * one service, most tests take a snapshot first and then wait for a field to differ from it, which
 * tells a fresh result apart from sessions left by earlier tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The headless service signs in, deploys its sites to the tun stand-in and logs in to their
    /// gateways, driven by the configurator over its pipe; the gateways' sessions are read from
    /// the tun stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class HeadlessSignInTests
    {
        private readonly StandInsFixture _standIns;

        public HeadlessSignInTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public void SignsInWithTheConfiguredCredentialsAndLogsInToEverySite()
        {
            // The snapshot is taken before configuring, so the wait below cannot be satisfied by
            // claims that were already deployed.
            var before = _standIns.Deployed();
            Assert.Equal(0, _standIns.Configure(out var output, "set", "-o", _standIns.ControllerUrl, "-e", _standIns.CaPath,
                "-r", "local", "-u", "user1", "-p", StandInsFixture.Password));
            Assert.Contains("[  SUCCESS  ]", output);
            Assert.Contains("- Credentials for username 'user1' set", output);
            Assert.Contains($"- Controller URL set to '{_standIns.ControllerUrl}'", output);
            Assert.Contains("- Identity provider set to 'local'", output);
            Assert.Contains("- CA certificate for URL '127.0.0.1' set", output);

            // Waits until site1's new claims match none of the snapshot's sites. Both sites must
            // then carry those same claims.
            var after = _standIns.WaitUntilConnected(now => before.Sites.Values.All(site => site.Claims != now.Sites["site1"].Claims));
            Assert.Equal(after.Sites["site1"].Claims, after.Sites["site2"].Claims);
        }

        [Fact]
        public void ReportsAWrongPasswordAndSignsInOnceItIsCorrected()
        {
            // A wrong password is stored. get -s then exits with 78 and prints the authentication
            // failure.
            _standIns.Configure(out _, "set", "-o", _standIns.ControllerUrl, "-e", _standIns.CaPath, "-r", "local", "-u", "user1", "-p", "wrong");
            Assert.False(StandInsFixture.ShowsConnected(WaitForStatus(78, "- Authentication failed. Check your username and password.")));
            // The snapshot is taken only after the failure shows, so the wait needs claims newer
            // than anything deployed so far.
            var before = _standIns.Deployed();

            // Only the credentials are set again. The URL, CA and provider stored by the first
            // call stay as they are.
            _standIns.Configure(out _, "set", "-u", "user1", "-p", StandInsFixture.Password);
            _standIns.WaitUntilConnected(now => before.Sites.Values.All(site => site.Claims != now.Sites["site1"].Claims));
        }

        [Fact]
        public void DoesNotConnectWithoutATrustedCaAndSaysWhy()
        {
            // Clears any CA stored by an earlier test, so the following set leaves the CA unset.
            _standIns.Configure(out _, "reset", "-c");
            // The stand-in's own CA is not one the system trusts.
            _standIns.Configure(out _, "set", "-o", _standIns.ControllerUrl, "-r", "local", "-u", "user1", "-p", StandInsFixture.Password);
            Assert.False(StandInsFixture.ShowsConnected(WaitForStatus(78, "- Missing trusted CA certificate")));

            // Storing a CA that the controller's certificate does not chain to moves the failure
            // from a missing CA to an invalid controller certificate. No site is deployed in
            // either case.
            var foreignCa = Path.GetTempFileName();
            File.WriteAllBytes(foreignCa, Convert.FromBase64String(_standIns.ForeignCa()));
            _standIns.Configure(out _, "set", "-e", foreignCa);
            Assert.False(StandInsFixture.ShowsConnected(WaitForStatus(78, "- The Controller certificate is not valid.")));
            Assert.Empty(_standIns.Deployed().Sites);
        }

        [Fact]
        public void ReportsConnectingWhenASiteIsLostAndPartlyConnectedOnceTheTimeoutPasses()
        {
            _standIns.SignIn();
            // Taking site2 down turns the status to Connecting.
            _standIns.Tun("down site2");
            WaitForStatus(0, "Connecting");
            // The connecting timeout is 30 s.
            Thread.Sleep(TimeSpan.FromSeconds(20));
            // At 20 s, still inside the connecting timeout, get -s must still print Connecting.
            // WaitForStatus then waits for the partly connected message.
            _standIns.Configure(out var output, "get", "-s");
            Assert.Contains("Connecting", output);
            WaitForStatus(0, "Connected to some gateways but not all.");

            // Breaking the pipe makes the service deploy afresh, which leaves it fully connected
            // again for the tests that follow.
            _standIns.Tun("drop-pipe");
            _standIns.WaitUntilConnected();
        }

        [Fact]
        public void SignsInWithTheAuthenticationCertificate()
        {
            var before = _standIns.Deployed();
            // The password is wrong, so only the certificate's proof can sign in.
            Assert.Equal(0, _standIns.Configure(out var output, "set", "-o", _standIns.ControllerUrl, "-e", _standIns.CaPath,
                "-r", "certificate", "-a", _standIns.P12Path, "-b", _standIns.P12Password, "-u", "user1", "-p", "wrong"));
            // The set report names the authentication certificate by the name it is stored under,
            // here user1.
            Assert.Contains("- Authentication certificate set to 'user1'", output);
            _standIns.WaitUntilConnected(now => before.Sites.Values.All(site => site.Claims != now.Sites["site1"].Claims));
        }

        [Fact]
        public void RenewsTheTokensWhenTheGatewayNoticesTheirEnd()
        {
            var before = _standIns.SignIn().Sites["site1"];
            // Renew is given site1's current entitlement, which is read from the snapshot.
            _standIns.Tun($"renew site1 {before.Entitlement} 60");
            // Renewal replaces the entitlement but keeps the claims, so the service did not sign
            // in again.
            var after = _standIns.WaitUntilConnected(now => now.Sites["site1"].Entitlement != before.Entitlement).Sites["site1"];
            Assert.Equal(before.Claims, after.Claims);
        }

        [Fact]
        public void SignsInAgainWhenTheGatewayRemovesTheSession()
        {
            var before = _standIns.SignIn().Sites["site1"];
            _standIns.Tun("remove-session site1 removed by the test");
            // Removing a session, unlike a renewal, leads to a full sign-in, so the claims change.
            _standIns.WaitUntilConnected(now => now.Sites["site1"].Claims != before.Claims);
        }

        [Fact]
        public void DeploysAfreshWhenTheTunPipeBreaks()
        {
            var before = _standIns.SignIn();
            _standIns.Tun("drop-pipe");
            // A broken pipe brings a new deployment id. Every site still carries the claims from
            // before, so the service redeployed without signing in again.
            var after = _standIns.WaitUntilConnected(now => now.Id != before.Id);
            Assert.True(after.Sites.Values.All(site => site.Claims == before.Sites["site1"].Claims));
        }

        /// <summary>
        /// Waits until get -s exits with the code and prints the text; its output.
        /// </summary>
        private string WaitForStatus(int exitCode, string text)
        {
            var output = "";
            // The lambda writes Configure's text into output on each poll, so the text returned is
            // the one from the last call, the one that matched.
            _standIns.WaitUntil(() => _standIns.Configure(out output, "get", "-s") == exitCode && output.Contains(text), "get -s to print " + text);
            return output;
        }
    }
}
