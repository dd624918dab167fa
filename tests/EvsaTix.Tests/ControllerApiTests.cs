/*
 * Runs ControllerCoreApi against the live HTTPS Controller that StandInsFixture starts. The xUnit
 * collection shares that one fixture across these tests. Local asks the Controller for its
 * provider list, trusting the fixture's CA in base64 DER form, then picks the "local" provider and
 * gives it the credentials. Each test builds its own ControllerCoreApi, and each test class
 * instance gets a new device GUID.
 */
using System;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// ControllerCoreApi against the running Controller stand-in.
    /// </summary>
    [Collection(StandInsCollection.Name)]
    public class ControllerApiTests
    {
        private readonly StandInsFixture _standIns;
        private readonly ControllerUrl _url;
        private readonly DeviceInfo _device = new DeviceInfo(Guid.NewGuid().ToString());

        public ControllerApiTests(StandInsFixture standIns)
        {
            _standIns = standIns;
            _url = new ControllerUrl(new Uri(standIns.ControllerUrl));
        }

        private CredentialProvider Local(ControllerCoreApi api, string username, string password)
        {
            // Single throws unless exactly one provider is named "local", and the cast throws
            // unless that provider is a CredentialProvider.
            var local = (CredentialProvider) api.RetrieveProviderNames(_url, StandInsFixture.Base64Der(_standIns.CaPath))
                .Single(provider => provider.Name == "local");
            local.Credentials = new Credentials(username, password);
            return local;
        }

        [Fact]
        public void FetchesTheCaAndTrustsOnlyIt()
        {
            var api = new ControllerCoreApi(10);
            // GetCaCertificate returns the fixture's CA in the same base64 DER form before any
            // trust has been set up.
            Assert.Equal(StandInsFixture.Base64Der(_standIns.CaPath), api.GetCaCertificate(_url));

            // Initializing with a CA that did not sign the server's certificate throws
            // CertificateInvalidException and leaves the api uninitialized, so the later
            // successful Initialize starts from a clean state.
            Assert.Throws<CertificateInvalidException>(() => api.Initialize(_url, _standIns.ForeignCa()));
            Assert.False(api.IsInitialized);

            api.Initialize(_url, api.GetCaCertificate(_url));
            Assert.True(api.IsInitialized);
        }

        [Fact]
        public void SignsInWithCredentialsAndIsRefusedAWrongPassword()
        {
            var api = new ControllerCoreApi(10);
            var claims = api.GetClaimsToken(Local(api, "user1", StandInsFixture.Password), _device, null, null).ClaimsToken;
            Assert.Equal("user1", claims.Info.Username);
            // Site names are sorted, so the order in which the Controller lists the tokens does
            // not matter.
            Assert.Equal(new[] {"site1", "site2"}, api.Authorize(claims, null).Tokens.Select(token => token.SiteInfo.Name).OrderBy(name => name));

            // A wrong password surfaces as HttpUnauthorizedException carrying status 401 and the
            // Controller's message.
            var refused = Assert.Throws<HttpUnauthorizedException>(() => api.GetClaimsToken(Local(api, "user1", "wrong"), _device, null, null));
            Assert.Equal(401, refused.StatusCode);
            Assert.Contains("Wrong user name or password", refused.Message);
        }

        [Fact]
        public void RefusesAuthorizationBeyondTheLicenceLimit()
        {
            var api = new ControllerCoreApi(10);
            var holder = api.GetClaimsToken(Local(api, "user1", StandInsFixture.Password), _device, null, null).ClaimsToken;
            Assert.NotEmpty(api.Authorize(holder, null).Tokens);

            var other = api.GetClaimsToken(Local(api, "user2", "secret2"), _device, null, null).ClaimsToken;
            // Once user1 holds an authorization, a second user's authorization is refused with a
            // 402 HttpLicenseException.
            var refused = Assert.Throws<HttpLicenseException>(() => api.Authorize(other, null));
            Assert.Equal(402, refused.StatusCode);
        }
    }
}
