/*
 * Drives the configurator's set, get and reset commands through the shared fixture and checks the
 * lines they print, as text or, with -j, as JSON. Configure returns the exit code and hands the
 * printed text back through its out parameter. Every class in the collection shares one fixture,
 * so stored configuration and running sessions carry over from one test to the next. For that
 * reason, a test that needs a signed-in service calls SignIn itself.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The configurator's jobs against the headless service that ServiceApp runs, over its pipe.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class HeadlessConfiguratorTests
    {
        /// <summary>
        /// Injected by xunit for the whole collection, so whatever a test stores here is still
        /// stored for later tests.
        /// </summary>
        private readonly StandInsFixture _standIns;

        public HeadlessConfiguratorTests(StandInsFixture standIns)
        {
            _standIns = standIns;
        }

        [Fact]
        public void SetReportsEachItemAndAFailureForAMissingFile()
        {
            // A random name in the temp folder gives a certificate path that is not expected to
            // exist.
            var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pem");
            // One set call with two items reports each item on its own. The URL succeeds and the
            // missing certificate fails, yet the exit code is still 0.
            Assert.Equal(0, _standIns.Configure(out var output, "set", "-o", _standIns.ControllerUrl, "-e", missing));
            Assert.Contains("[  SUCCESS  ]", output);
            Assert.Contains($"- Controller URL set to '{_standIns.ControllerUrl}'", output);
            Assert.Contains("[  FAILURE  ]", output);
            Assert.Contains($"- Could not locate certificate for path '{missing}'", output);
        }

        [Fact]
        public void ResetConfigRemovesTheStoredConfigurationAndLogsOut()
        {
            _standIns.SignIn();
            // After SignIn, get -c lists all four stored items: URL, CA, identity provider and
            // credentials.
            Assert.Equal(0, _standIns.Configure(out var stored, "get", "-c"));
            Assert.Contains("- Controller URL set to '127.0.0.1'", stored);
            Assert.Contains("- Trusted CA certificate is configured for controller URL '127.0.0.1'", stored);
            Assert.Contains("- Identity provider is set to 'local'", stored);
            Assert.Contains("- Username is set to 'user1' and password exists", stored);

            // reset -c clears all four items in one call, so the next get -c must report each of
            // them as not configured.
            Assert.Equal(0, _standIns.Configure(out var output, "reset", "-c"));
            Assert.Contains("Operation completed successfully.", output);
            Assert.Equal(0, _standIns.Configure(out stored, "get", "-c"));
            Assert.Contains("- Controller URL is not configured", stored);
            Assert.Contains("- Trusted CA certificate is not configured", stored);
            Assert.Contains("- Identity provider is not configured", stored);
            Assert.Contains("- Neither username nor password is configured", stored);
            // A second reset on an already empty configuration still exits with 0.
            Assert.Equal(0, _standIns.Configure(out output, "reset", "-c"));

            // Clearing the configuration also ends the gateway sessions. WaitUntil polls the
            // deployed sites until none reports up, and the text argument names what is being
            // waited for.
            _standIns.WaitUntil(() => _standIns.Deployed().Sites.Values.All(site => site.Status != "up"), "the gateway sessions to end");
            _standIns.Configure(out var status, "get", "-s");
            Assert.False(StandInsFixture.ShowsConnected(status));
        }

        [Fact]
        public void ResetServiceSignsInAgain()
        {
            var before = _standIns.SignIn().Sites["site1"];
            // reset -s is judged by a new sign-in, seen when site1's claims differ from the
            // snapshot taken after SignIn.
            Assert.Equal(0, _standIns.Configure(out var output, "reset", "-s"));
            Assert.Contains("Operation completed successfully.", output);
            _standIns.WaitUntilConnected(now => now.Sites["site1"].Claims != before.Claims);
        }

        [Fact]
        public void PrintsTheContractsAsJson()
        {
            _standIns.SignIn();
            // With -j, get -s prints a JSON object whose status field carries the connection
            // state.
            Assert.Equal(0, _standIns.Configure(out var status, "get", "-s", "-j"));
            Assert.Equal("Connected", JObject.Parse(status).Value<string>("status"));

            Assert.Equal(0, _standIns.Configure(out var stored, "get", "-c", "-j"));
            // In the JSON form of get -c, a configs array holds one entry per item, and each entry
            // is identified by its type field.
            var url = JObject.Parse(stored)["configs"].Single(config => config.Value<string>("type") == "controllerurl");
            Assert.True(url.Value<bool>("configured"));
            Assert.Equal("127.0.0.1", url.Value<string>("value"));
        }
    }
}
