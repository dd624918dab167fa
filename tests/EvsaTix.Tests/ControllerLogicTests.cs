/*
 * Drives ControllerLogic.Process one pass at a time through Renewal. Renewal wires the logic to a
 * FakeController, a MemoryStorage holding one client certificate, and a TokenProvider preloaded
 * with claims token c0 and entitlement e0, each valid for an hour. Pass moves a private clock
 * forward and returns the calls the Controller received during that pass, so tests assert the
 * exact request sequence for each pass. The default routes number their tokens c1, c2… and e1,
 * e2…; tests replace a route with On to script a failure. RenewalNotice marks a token so that the
 * next pass renews it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Xunit;

namespace EvsaTix.Tests
{
    // ControllerLogic's renewal passes (notes/logic.md J8) against a fake Controller. Each pass runs
    // 100 s after the one before on the logic's clock, past any retry backoff.
    public class ControllerLogicTests
    {
        /// <summary>
        /// Time offers no public constructor taking seconds, so the non-public double constructor
        /// is found by reflection and lets the test set the logic's clock. If that signature
        /// changed, TimeAt would be null and Pass would throw.
        /// </summary>
        private static readonly ConstructorInfo TimeAt =
            typeof(Time).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(double) }, null);

        private sealed class Renewal : IDisposable
        {
            public readonly FakeController Controller = new FakeController();
            public readonly TokenProvider Tokens = new TokenProvider();
            public readonly ActionCenter Ui = new ActionCenter();
            public readonly CertificateProvider Certificates;
            public readonly List<string> Logouts = new List<string>();
            private readonly ControllerLogic _logic;
            private double _clock = 100000;

            public Renewal(bool isService = true)
            {
                var storage = new MemoryStorage();
                // Stored under the name the second pass looks up, which is why VpnCertificate
                // becomes "stored-p12" after Connect.
                storage.StoreClientCertificate("CN=user1@127.0.0.1", "stored-p12");
                Certificates = new CertificateProvider(storage, Tokens) { CaCertificate = TestCa.Base64Der };
                var provider = (CredentialProvider)IdentityProvider.Create("Credentials", Guid.NewGuid(), "local", "Local", true);
                provider.Credentials = new Credentials("user1", "secret");
                Tokens.ClaimsToken = new ClaimsToken(Jwt.Claims("c0", 3600));
                Tokens.AuthorizationData = new AuthorizationData { Tokens = { new EntitlementToken(Jwt.Entitlement("e0", "site1", 3600)) } };

                // The lambdas capture these counters, so each answer carries the next number: the
                // first sign-in returns c1, the second c2.
                int claims = 0, entitlements = 0;
                Controller.On("POST /api/authentication", _ => (200, new { claimsToken = Jwt.Claims("c" + ++claims, 3600) }));
                Controller.On("POST /api/authorization",
                    _ => (200, new { entitlementTokens = new[] { Jwt.Entitlement("e" + ++entitlements, "site1", 3600) } }));

                _logic = new ControllerLogic(isService, new ControllerUrl(Controller.Url), provider,
                    new ControllerApi(storage, Certificates, Tokens, new NoDeviceClaims(), 5), new DeviceInfo("device-1"), Ui,
                    new ProviderHandlerFactory(), Tokens, Certificates);
                // Only the error message is kept; the removeCredentials flag is ignored.
                _logic.OnLogout += (removeCredentials, error) => Logouts.Add(error.Message);
            }

            public List<string> Pass()
            {
                _clock += 100;
                // Process receives a Time built from the advanced clock; the calls are collected
                // only after it returns.
                _logic.Process((Time)TimeAt.Invoke(new object[] { _clock }));
                return Controller.TakeCalls();
            }

            // The first pass connects, the second checks the next CA and takes the stored VPN certificate.
            public void Connect() { Pass(); Pass(); }

            /// <summary>
            /// Passes the id and 600 to UpdateTokenId; in these tests the next Pass then renews the
            /// token with that id.
            /// </summary>
            public void RenewalNotice(string tokenId) => Tokens.UpdateTokenId(tokenId, 600);

            public void Dispose()
            {
                _logic.Dispose();
                Controller.Dispose();
            }
        }

        private static string Message(string key) => I18NHelper.Localize("DisplayMessages." + key);

        [Fact]
        public void RenewsWhatTheTokenValidityAsksForInTheStepOrder()
        {
            using (var renewal = new Renewal())
            {
                Assert.Equal(new[] { "GET /api/status" }, renewal.Pass());
                Assert.Equal(new[] { "GET /api/certificate/ca/next" }, renewal.Pass());
                Assert.Equal("stored-p12", renewal.Certificates.VpnCertificate);

                renewal.RenewalNotice("c0");
                // A notice for c0 renews the claims token, then the entitlements with it (e1),
                // then checks the next CA, all in one pass.
                Assert.Equal(new[] { "POST /api/authentication", "POST /api/authorization", "GET /api/certificate/ca/next" }, renewal.Pass());
                Assert.Equal("c1", renewal.Tokens.ClaimsToken.Info.TokenId);
                Assert.Equal(TokenValidity.Valid, renewal.Tokens.ClaimsTokenValidity);
                Assert.Equal("e1", renewal.Tokens.AuthorizationData.Tokens.Single().TokenId);

                // A controller without refresh (404) gets a full sign-in in the same pass.
                renewal.Tokens.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
                // Trace: refresh gets 404, so sign-in returns c2 and authorization returns e2; the
                // refresh that follows replaces c2 with r1 and makes only one call.
                Assert.Equal(new[] { "POST /api/authentication/refresh", "POST /api/authentication", "POST /api/authorization", "GET /api/certificate/ca/next" },
                    renewal.Pass());

                renewal.Controller.On("POST /api/authentication/refresh", 200, new { claimsToken = Jwt.Claims("r1", 3600) });
                renewal.Tokens.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
                Assert.Equal(new[] { "POST /api/authentication/refresh" }, renewal.Pass());
                Assert.Equal("r1", renewal.Tokens.ClaimsToken.Info.TokenId);

                // Renewing e2 alone touches only authorization, and the counter yields e3.
                renewal.RenewalNotice("e2");
                Assert.Equal(new[] { "POST /api/authorization" }, renewal.Pass());
                Assert.Equal("e3", renewal.Tokens.AuthorizationData.Tokens.Single().TokenId);
                // Nothing is due any more, so a pass makes no calls and no logout happened along
                // the way.
                Assert.Empty(renewal.Pass());
                Assert.Empty(renewal.Logouts);
            }
        }

        [Fact]
        public void RenewalAnswersThatEndTheSessionLogOutWithTheirReason()
        {
            // Builds a fresh Renewal for each case, connects, installs the scripted answer, marks
            // the token and runs one pass. Single fails unless exactly one logout occurred.
            string Outcome(System.Action<Renewal> answer, string expiringToken)
            {
                using (var renewal = new Renewal())
                {
                    renewal.Connect();
                    answer(renewal);
                    renewal.RenewalNotice(expiringToken);
                    renewal.Pass();
                    return renewal.Logouts.Single();
                }
            }

            // A 412 maps to the on-boarding message, an empty entitlement list to
            // NoEntitlementToken, and an unparsable claims token to a message starting with the
            // administrator notice. A 406 is not a logout: ApiVersionIncompatibleException escapes
            // Process.
            Assert.Equal(Message("OnBoardingRequired"),
                Outcome(r => r.Controller.On("POST /api/authentication", 412, new { otpRequired = false }), "c0"));
            Assert.Equal(Message("NoEntitlementToken"),
                Outcome(r => r.Controller.On("POST /api/authorization", 200, new { entitlementTokens = new string[0] }), "e0"));
            Assert.StartsWith(Message("PleaseContactYourAdministrator"),
                Outcome(r => r.Controller.On("POST /api/authentication", 200, new { claimsToken = "not-a-token" }), "c0"));
            Assert.Throws<ApiVersionIncompatibleException>(() => { Outcome(r => r.Controller.On("POST /api/authentication", 406), "c0"); });
        }

        [Fact]
        public void RejectedTokensLeadToANewSignInAndAPasswordPromptWhenThatIsRejected()
        {
            using (var renewal = new Renewal())
            {
                renewal.Connect();
                // The route reads this captured variable, so the test can change the status
                // between passes without replacing the route.
                var entitlementsAnswer = 401;
                renewal.Controller.On("POST /api/authorization",
                    _ => (entitlementsAnswer, new { entitlementTokens = new[] { Jwt.Entitlement("e9", "site1", 3600) } }));
                // Sign-in succeeds only with the password "new"; the stored "secret" gets 401.
                renewal.Controller.On("POST /api/authentication", request => (string)request["password"] == "new"
                    ? (200, new { claimsToken = Jwt.Claims("c9", 3600) })
                    : (401, new { message = "password expired" }));

                renewal.RenewalNotice("e0");
                // A 401 on authorization makes no sign-in in the same pass; it only marks the
                // claims token Expired.
                Assert.Equal(new[] { "POST /api/authorization" }, renewal.Pass());
                Assert.Equal(TokenValidity.Expired, renewal.Tokens.ClaimsTokenValidity);
                entitlementsAnswer = 200;

                // This pass tries the stored password and is refused; the pass after makes no
                // calls because the logic is waiting on the password prompt.
                Assert.Equal(new[] { "POST /api/authentication" }, renewal.Pass());
                Assert.Empty(renewal.Pass());
                var prompt = Assert.IsType<RenewCredentialsAction>(Assert.Single(renewal.Ui.GetPendingConsumerActions()));
                Assert.Equal("Local", prompt.Name);
                // The prompt carries the provider's display name and a TimeLeft between 3500 and
                // 3600.
                Assert.InRange(prompt.TimeLeft, 3500, 3600);

                // Submitting clears the prompt, and the next pass signs in as c9, receives e9 and
                // checks the next CA.
                prompt.SubmitPassword("new");
                Assert.Empty(renewal.Ui.GetPendingConsumerActions());
                Assert.Equal(new[] { "POST /api/authentication", "POST /api/authorization", "GET /api/certificate/ca/next" }, renewal.Pass());
                Assert.Equal("c9", renewal.Tokens.ClaimsToken.Info.TokenId);
                Assert.Equal(TokenValidity.Valid, renewal.Tokens.ClaimsTokenValidity);
                Assert.Empty(renewal.Logouts);
            }
        }

        [Fact]
        public void OnlyAClientLogsOutAfterFiveFailedRenewalsOfAnExpiredToken()
        {
            // The same sequence runs once as a client and once as a service.
            foreach (var isService in new[] { false, true })
            {
                using (var renewal = new Renewal(isService))
                {
                    renewal.Connect();
                    renewal.Controller.On("POST /api/authentication", 500);
                    renewal.Tokens.ClaimsTokenValidity = TokenValidity.Expired;

                    // Each of the first four passes retries sign-in against the 500 answer without
                    // logging out.
                    for (var pass = 1; pass <= 4; pass++)
                    {
                        Assert.Contains("POST /api/authentication", renewal.Pass());
                    }

                    Assert.Empty(renewal.Logouts);
                    renewal.Pass();
                    // After the fifth failed pass only the client logs out, with the connection
                    // error message; the service keeps trying.
                    Assert.Equal(isService ? new string[0] : new[] { Message("ControllerConnectionError") }, renewal.Logouts);
                }
            }
        }
    }
}
