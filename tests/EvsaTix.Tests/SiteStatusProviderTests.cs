/*
 * Tests how SiteStatusProvider reacts to site status reports, token changes and a missing
 * password. Its state is shared with a TokenProvider, a CertificateProvider and a
 * CredentialProvider. Each report is assigned to the Sites property, and the test then reads what
 * that assignment changed: the certificate renewal verdict, the entitlement token validity, the
 * scheduled device-claims updates, the connect and disconnect events and the deployed site
 * configs. Because assigning Sites is what acts, a case must set HasChangesToDeploy and
 * CaCertificate before it assigns the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace EvsaTix.Tests
{
    public class SiteStatusProviderTests
    {
        private readonly TokenProvider _tokens = new TokenProvider();
        private readonly NoDeviceClaims _deviceClaims = new NoDeviceClaims();
        private readonly CertificateProvider _certificates;
        /// <summary>
        /// The cast throws InvalidCastException if Create returns any other provider type for
        /// "Credentials", so the test fails in construction rather than later.
        /// </summary>
        private readonly CredentialProvider _provider = (CredentialProvider)IdentityProvider.Create("Credentials", Guid.NewGuid(), "local", "Local", true);
        private readonly SiteStatusProvider _sites;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with its own tokens,
        /// certificates and provider state.
        /// </summary>
        public SiteStatusProviderTests()
        {
            // One storage is shared by the certificate provider and the controller API, so both
            // read and write the same stored values.
            var storage = new MemoryStorage();
            _certificates = new CertificateProvider(storage, _tokens) { CaCertificate = "gateway-ca" };
            _provider.Credentials = new Credentials("user1", "secret");
            _sites = new SiteStatusProvider(new ControllerUrl(new Uri("https://controller.example:8443/")), _provider, _tokens, _certificates,
                new ControllerApi(storage, _certificates, _tokens, _deviceClaims, 5), _deviceClaims);
        }

        /// <summary>
        /// Builds a report from "name:status[:error]" strings; for example,
        /// "d:disconnected:CertificateExpired" sets Statuses["d"] to status "disconnected" with the
        /// TunDriverError value as its error code, and a missing error gives 0. Enum.Parse throws
        /// on an unknown error name, and a repeated site name overwrites the earlier entry.
        /// </summary>
        private static Sites Report(params string[] siteStates)
        {
            var sites = new Sites();
            foreach (var siteState in siteStates)
            {
                var parts = siteState.Split(':');
                sites.Statuses[parts[0]] = new SiteStatus { Status = parts[1], ErrorCode = parts.Length > 2 ? (int)Enum.Parse(typeof(TunDriverError), parts[2]) : 0 };
            }

            return sites;
        }

        /// <summary>
        /// Resets the verdict to NoUpdate first, so the value returned is only what this one Sites
        /// assignment set, never a leftover from an earlier case.
        /// </summary>
        private CertificationForceUpdate ForcedAfter(bool changesToDeploy, params string[] siteStates)
        {
            _certificates.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            _sites.HasChangesToDeploy = changesToDeploy;
            _sites.Sites = Report(siteStates);
            return _certificates.CertificationForceUpdate;
        }

        [Fact]
        public void CertificateErrorsForceRenewalOnlyWhenNoChangesWaitToBeDeployed()
        {
            // These cases pin the expected thresholds. One expired certificate among four sites
            // forces nothing, while two failures among four, or one among one, forces a VPN
            // certificate. A single bad CA among four already forces the next CA, and pending
            // changes suppress both.
            Assert.Equal(CertificationForceUpdate.NoUpdate, ForcedAfter(false, "a:up", "b:up", "c:up", "d:disconnected:CertificateExpired"));
            Assert.Equal(CertificationForceUpdate.VpnCert, ForcedAfter(false, "a:up", "b:up", "c:disconnected:BadCertificate", "d:disconnected:CertificateRevoked"));
            Assert.Equal(CertificationForceUpdate.VpnCert, ForcedAfter(false, "a:disconnected:CertificateExpired"));
            Assert.Equal(CertificationForceUpdate.NextCaCert, ForcedAfter(false, "a:up", "b:up", "c:up", "d:disconnected:BadCaCertificate"));
            Assert.Equal(CertificationForceUpdate.NoUpdate, ForcedAfter(true, "a:disconnected:CertificateExpired", "b:disconnected:BadCaCertificate"));

            // A new CA is a change to deploy.
            _sites.HasChangesToDeploy = false;
            _certificates.CaCertificate = "next-gateway-ca";
            // The verdict is not reset here, so it still holds the NoUpdate left by the previous
            // case, and the assertion checks that this report raised nothing.
            _sites.Sites = Report("a:disconnected:CertificateExpired", "b:disconnected:BadCaCertificate");
            Assert.Equal(CertificationForceUpdate.NoUpdate, _certificates.CertificationForceUpdate);

            // A changed device address renews the entitlement tokens with fresh device claims.
            _sites.Sites = Report("a:up:BadIpForRoutes", "b:up:BadIpForRoutes");
            Assert.Equal(TokenValidity.Expiring, _tokens.EntitlementTokensValidity);
            // Both sites report the error in one report, yet exactly one scheduled update is
            // expected.
            Assert.Equal(1, _deviceClaims.ScheduledUpdates);
        }

        /// <summary>
        /// Site a drops before it is ever up, so it raises neither event. Site b goes up, then
        /// drops, giving exactly one connected and one disconnected event in that order.
        /// </summary>
        [Fact]
        public void ReportsASiteConnectedOnlyWhenItsFirstStateIsNotADrop()
        {
            var events = new List<string>();
            _sites.OnVpndConnected += site => events.Add("connected " + site);
            _sites.OnVpndDisconnected += site => events.Add("disconnected " + site);
            _sites.Sites = Report("a:not-initialized", "b:not-initialized");
            _sites.Sites = Report("a:disconnected", "b:up");
            _sites.Sites = Report("a:disconnected", "b:disconnected");
            Assert.Equal(new[] { "connected b", "disconnected b" }, events);
        }

        [Fact]
        public void DeploysTheEntitledSitesWhenTokensChangeAndHoldsThemBackForReauthentication()
        {
            var configs = new List<SiteConfig>();
            _sites.OnSiteConfigUpdated += config => configs.Add(config);
            _tokens.ClaimsToken = new ClaimsToken(Jwt.Claims("c1", 3600));
            // A claims token alone deploys nothing; the config waits for the entitlement tokens.
            Assert.Empty(configs);

            _tokens.AuthorizationData = new AuthorizationData
            {
                Tokens = { new EntitlementToken(Jwt.Entitlement("e1", "site1", 3600)), new EntitlementToken(Jwt.Entitlement("e2", "site2", 3600)) },
                RingfenceRules =
                {
                    new RingfenceRuleContract
                    {
                        Name = "icmp",
                        Actions = new List<RingfenceRuleActionContract> { new RingfenceRuleActionContract { Action = "allow", Types = new List<string> { "echo" } } }
                    }
                },
                TamperProofing = true
            };

            // The site order follows the order of the entitlement tokens. The CA comes from the
            // CaCertificate set in the constructor, and the controller is the URL's host and port.
            // The ringfence action types become ports, and TamperProofing turns on both firewall
            // and route verification.
            var config = Assert.Single(configs);
            Assert.Equal(new[] { "site1", "site2" }, config.Sites.Select(site => site.Name));
            Assert.Equal("site1-gw", config.Sites[0].Gateways.Single().Id);
            Assert.Equal("gateway-ca", config.CaCert);
            Assert.Equal(new[] { "controller.example:8443" }, config.Controllers);
            Assert.Equal(new[] { "echo" }, config.RingfenceRules.Single().Ports);
            Assert.True(config.VerifyFirewall && config.VerifyRoutes);

            // Deploying a config is a change that holds back certificate renewal until it is deployed.
            _sites.Sites = Report("site1:disconnected:CertificateExpired");
            // Without the pending deploy, this single expired site would force a VPN certificate,
            // as in the earlier test.
            Assert.Equal(CertificationForceUpdate.NoUpdate, _certificates.CertificationForceUpdate);

            // An expired claims token that needs the user's password withdraws the sites.
            _provider.Credentials = new Credentials("user1", null);
            _tokens.ClaimsTokenValidity = TokenValidity.Expired;
            // configs.Last() is the config raised by this explicit call, and it keeps no sites.
            _sites.UpdateSiteConfig();
            Assert.Empty(configs.Last().Sites);
        }
    }
}
