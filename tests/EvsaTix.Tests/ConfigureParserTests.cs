/*
 * Tests ConfigureParser against MemoryConfigurator, an IConfiguratorManager kept in plain fields
 * and a dictionary, so every store and remove can be read straight back. Apply sends one
 * ConfigurationContract through ParseConfigureParams and turns each result into "ok: " or "failed:
 * " followed by its response, so assertions compare messages and their order. Within a test, every
 * Apply call shares _configuration, so each step sees the state the earlier steps left. xUnit
 * builds a new test class instance for each test, so tests never share that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Xunit;

namespace EvsaTix.Tests
{
    // ConfigureParser over an in-memory configuration (the service's own is the machine's keychain file).
    public class ConfigureParserTests
    {
        private sealed class MemoryConfigurator : IConfiguratorManager
        {
            public readonly Dictionary<string, string> CaCertificates = new Dictionary<string, string>();
            public Credentials Credentials;
            public string ServiceProvider { get; set; }
            public string ServiceControllerUrl { get; set; }
            public string ServiceAuthenticationCertificateName { get; set; }
            public void ReloadConfiguration() { }
            public void RemoveControllerUrl() => ServiceControllerUrl = null;
            public void RemoveProvider() => ServiceProvider = null;
            public void RemoveCredentials() => Credentials = null;
            /// <summary>
            /// Dictionary.Remove throws on a null key, so a null hostname is turned into "" and the
            /// call does nothing.
            /// </summary>
            public void RemoveCaCert(string hostname) => CaCertificates.Remove(hostname ?? "");
            public void RemoveAuthenticationCertificateName() => ServiceAuthenticationCertificateName = null;
            public void StoreCredentials(Credentials credentials) => Credentials = credentials;
            public void StoreCaCert(string hostname, string certificate) => CaCertificates[hostname] = certificate;
            public string StoreAuthenticationCert(string path, string password) => throw new NotSupportedException();
            public Credentials GetCredentials() => Credentials;
            /// <summary>
            /// An unknown host gives null rather than an exception.
            /// </summary>
            public string GetCaCert(string hostname) => CaCertificates.TryGetValue(hostname, out var certificate) ? certificate : null;
            public SecureCertificate GetAuthenticationCert(string name) => null;
        }

        private readonly MemoryConfigurator _configuration = new MemoryConfigurator();

        private List<string> Apply(ConfigurationContract contract) =>
            new ConfigureParser(_configuration).ParseConfigureParams(contract).Select(result => (result.Success ? "ok: " : "failed: ") + result.Response).ToList();

        [Fact]
        public void AProviderNamedInTheControllerUrlWinsOverTheProviderOption()
        {
            // The URL's last path segment is base64-encoded JSON that names identityProviderName;
            // the test expects that name to replace the "local" option.
            var config = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"identityProviderName\":\"from-url\"}"));
            var url = "evsatix://controller.example/" + config;

            Apply(new ConfigurationContract { ControllerUrl = url, IdentityProvider = "local" });
            Assert.Equal("from-url", _configuration.ServiceProvider);
            Assert.Equal(url, _configuration.ServiceControllerUrl);

            // Only a URL given in the same request names a provider.
            Apply(new ConfigurationContract { IdentityProvider = "local" });
            Assert.Equal("local", _configuration.ServiceProvider);
        }

        [Fact]
        public void TheTrustedCaIsKeyedByTheHostOfTheControllerUrl()
        {
            // With no controller URL configured, a trusted certificate path fails and nothing is
            // stored.
            Assert.Equal(new[] { "failed: A valid Controller URL is required before configuring trusted certificate" },
                Apply(new ConfigurationContract { TrustedCertificatePath = TestCa.PemPath }));
            Assert.Empty(_configuration.CaCertificates);

            // The CA is keyed by the URL's host without its port ("controller.example"), and
            // reading the DER file yields the same Base64Der that the PEM file gives.
            Apply(new ConfigurationContract { ControllerUrl = "https://controller.example:8443", TrustedCertificatePath = TestCa.DerPath });
            // Setting the stored URL to a bare host directly shows that the next PEM-only request
            // takes its key from the stored URL, which adds "other.example".
            _configuration.ServiceControllerUrl = "other.example";
            Apply(new ConfigurationContract { TrustedCertificatePath = TestCa.PemPath });
            // A missing file reports "Could not locate" and leaves the two stored entries
            // untouched.
            Assert.StartsWith("failed: Could not locate", Apply(new ConfigurationContract { TrustedCertificatePath = TestCa.PemPath + ".missing" }).Single());

            Assert.Equal(new[] { "controller.example", "other.example" }, _configuration.CaCertificates.Keys.OrderBy(host => host));
            Assert.All(_configuration.CaCertificates.Values, certificate => Assert.Equal(TestCa.Base64Der, certificate));
            // GetConfig(true) reports the trusted certificate as configured once a CA exists for
            // the current host.
            Assert.True(new ConfigureParser(_configuration).GetConfig(true).Configs.Single(c => c.Identifier == ConfigureParser.TrustedCertificateIdentifier).Configured);

            // RemoveConfig removes only the entry for the current controller host,
            // "other.example"; the "controller.example" entry remains.
            new ConfigureParser(_configuration).RemoveConfig();
            Assert.Equal(new[] { "controller.example" }, _configuration.CaCertificates.Keys);
        }

        [Fact]
        public void CredentialsAreStoredOnlyAsAPair()
        {
            Assert.Equal(new[] { "ok: Credentials for username 'user1' set" },
                Apply(new ConfigurationContract { Username = "user1", Password = "secret" }));
            Assert.Equal(new[] { "failed: Both username and password parameter are required to set credentials" },
                Apply(new ConfigurationContract { Username = "user2" }));
            // A password given alone is refused just like a lone username, and an empty contract
            // gives no results at all.
            Assert.StartsWith("failed:", Apply(new ConfigurationContract { Password = "other" }).Single());
            Assert.Empty(Apply(new ConfigurationContract()));

            Assert.Equal(new[] { "user1", "secret" }, new[] { _configuration.Credentials.Username, _configuration.Credentials.Password });
            // A stored username with an empty password counts as not configured, and the response
            // explains which half is missing.
            _configuration.Credentials = new Credentials("user1", "");
            var reported = new ConfigureParser(_configuration).GetConfig(false).Configs.Single(c => c.Identifier == ConfigureParser.CredentialsIdentifier);
            Assert.False(reported.Configured);
            Assert.Equal("Username is set to 'user1' but no password exists", reported.Response);
        }
    }
}
