/*
 * Tests TokenProvider's validity rules: validity follows the lifetime a token states, and
 * revocation notices from UpdateTokenId shorten it. A stored verdict can only make a token look
 * worse, never revive an expired one, and new tokens drop earlier verdicts before their update
 * events fire. Two further tests cover device claims. One checks how a UTC file time is serialized
 * into the untrusted claims token whatever the local zone. The other checks that a scheduled
 * rebuild lasting longer than its interval never runs alongside another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace EvsaTix.Tests
{
    public class TokenProviderTests
    {
        /// <summary>
        /// Wraps raw token strings as entitlement tokens in a fresh AuthorizationData.
        /// </summary>
        private static AuthorizationData Entitlements(params string[] tokens) =>
            new AuthorizationData { Tokens = tokens.Select(token => new EntitlementToken(token)).ToList() };

        [Fact]
        public void ValidityFollowsTheTokenLifetimeAndNeverCallsAnExpiredTokenValid()
        {
            var tokens = new TokenProvider();
            // The issuer's clock is 1000 s ahead; only the 2.5 s lifetime the token states counts.
            tokens.ClaimsToken = new ClaimsToken(Jwt.Make(new { jti = "c1", iat = Jwt.Now(1000), exp = Jwt.Now(1002.5) }));

            // Records each distinct validity seen while polling every 20 ms. The 8 s cap makes a
            // token that never expires fail the assertion instead of hanging the test.
            var seen = new List<TokenValidity> { tokens.ClaimsTokenValidity };
            var clock = Stopwatch.StartNew();
            while (seen.Last() != TokenValidity.Expired && clock.Elapsed < TimeSpan.FromSeconds(8))
            {
                Thread.Sleep(20);
                var validity = tokens.ClaimsTokenValidity;
                if (validity != seen.Last())
                {
                    seen.Add(validity);
                }
            }

            // Exactly these three steps, in this order, with no flicker back to an earlier state.
            Assert.Equal(new[] { TokenValidity.Valid, TokenValidity.Expiring, TokenValidity.Expired }, seen.ToArray());

            tokens.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
            // A stored verdict cannot make an expired token read as anything better than Expired.
            Assert.Equal(TokenValidity.Expired, tokens.ClaimsTokenValidity);

            // The worst entitlement token counts for all of them.
            tokens.AuthorizationData = Entitlements(Jwt.Entitlement("e1", "site1", 3600), Jwt.Entitlement("e2", "site2", -10));
            // The second token's lifetime is negative, so it is already expired and makes the
            // whole set Expired.
            Assert.Equal(TokenValidity.Expired, tokens.EntitlementTokensValidity);

            // While the lifetime allows it, the verdict the logic stored stands.
            tokens.ClaimsToken = new ClaimsToken(Jwt.Claims("c2", 3600));
            tokens.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
            Assert.Equal(TokenValidity.NeedsRefresh, tokens.ClaimsTokenValidity);
        }

        [Fact]
        public void NoticesShortenTheLifetimeOfTheTokenTheyName()
        {
            var tokens = new TokenProvider();
            tokens.ClaimsToken = new ClaimsToken(Jwt.Claims("c1", 3600));
            tokens.AuthorizationData = Entitlements(Jwt.Entitlement("e1", "site1", 3600), Jwt.Entitlement("e2", "site2", 3600));

            // A notice naming an unknown id changes neither token set.
            tokens.UpdateTokenId("not-ours", 0);
            Assert.Equal(TokenValidity.Valid, tokens.ClaimsTokenValidity);
            Assert.Equal(TokenValidity.Valid, tokens.EntitlementTokensValidity);

            tokens.UpdateTokenId("c1", 600);
            // The later, longer notice does not extend the earlier 600 s one.
            tokens.UpdateTokenId("c1", 3000);
            Assert.Equal(TokenValidity.Expiring, tokens.ClaimsTokenValidity);
            // The range allows for the seconds that pass between the notice and this read.
            Assert.InRange(tokens.GetRevocationTime("c1"), 598, 600);
            Assert.Equal(TokenValidity.Valid, tokens.EntitlementTokensValidity);

            tokens.UpdateTokenId("e2", 0);
            Assert.Equal(TokenValidity.Expired, tokens.EntitlementTokensValidity);
            Assert.Equal(0, tokens.GetRevocationTime("e2"));
            // The notice for e2 leaves the claims token's own shortened state unchanged.
            Assert.Equal(TokenValidity.Expiring, tokens.ClaimsTokenValidity);
        }

        [Fact]
        public void ANewTokenReadsValidWhenItsUpdateEventIsRaised()
        {
            var tokens = new TokenProvider();
            tokens.ClaimsToken = new ClaimsToken(Jwt.Claims("c1", 3600));
            tokens.AuthorizationData = Entitlements(Jwt.Entitlement("e1", "site1", 3600));
            tokens.ClaimsTokenValidity = TokenValidity.Expired;
            tokens.EntitlementTokensValidity = TokenValidity.Expired;
            tokens.UpdateTokenId("c1", 0);
            tokens.UpdateTokenId("e1", 0);

            var seen = new List<TokenValidity>();
            tokens.OnClaimsTokenUpdated += _ => seen.Add(tokens.ClaimsTokenValidity);
            tokens.OnEntitlementTokensUpdated += _ => seen.Add(tokens.EntitlementTokensValidity);

            // Renewed tokens may keep their ids; the notices were about the old ones.
            tokens.ClaimsToken = new ClaimsToken(Jwt.Claims("c1", 3600));
            tokens.AuthorizationData = Entitlements(Jwt.Entitlement("e1", "site1", 3600));

            // Both handlers read Valid, so the stored Expired verdicts and the zero-second notices
            // are cleared before the events are raised. The claims event comes first.
            Assert.Equal(new[] { TokenValidity.Valid, TokenValidity.Valid }, seen.ToArray());
        }

        [Fact]
        public void TheDeviceClaimsTokenCarriesAFileTimeAsTheUtcTimeItNames()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            // A non-UTC zone with the cache cleared makes any conversion to local time show up in
            // the payload; the finally block restores the zone.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var claims = new UntrustedClaimsToken();
                // A file's time as OnDemandClaimProvider reads it.
                claims.AddClaim("fileUpdated", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                // Takes the JWT's middle segment and turns base64url into base64. The padding on
                // the next line rounds up to a multiple of 4; for example, length 22 gets (4 - 22
                // % 4) % 4 = 2 '=' signs, while length 24 gets none.
                var payload = TokenParser.CreateUntrustedClaimsToken(claims).Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload = Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
                // The time keeps its UTC clock value, with milliseconds and a Z suffix.
                Assert.Equal("{\"fileUpdated\":\"2024-01-02T03:04:05.000Z\"}", payload);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ScheduledDeviceClaimsUpdatesNeverOverlapWhenOneOutlastsTheInterval()
        {
            var claims = new SlowDeviceClaims();
            // Starts the scheduled rebuilds with no on-demand claims. After about 4 s of runs,
            // CleanUp stops them before the counters are read.
            claims.RunDeviceClaimsUpdate(new List<OnDemandClaimContract>(), null, null);
            Thread.Sleep(4000);
            claims.CleanUp();
            Assert.True(claims.Runs >= 2);
            Assert.Equal(1, claims.MostRunning);
        }

        // Rebuilds every second; each scheduled rebuild takes 1.5 s.
        private sealed class SlowDeviceClaims : UntrustedClaimsHandler
        {
            private int _running;
            public int Runs, MostRunning;

            public SlowDeviceClaims() : base(new TestSettings(), null, null, null, 10, 1) { }

            protected override void StartDeviceClaimsUpdate(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
                List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
            {
                // _running counts rebuilds in progress at once. The lock makes the read-and-update
                // of MostRunning atomic across timer threads.
                var running = Interlocked.Increment(ref _running);
                lock (this)
                {
                    MostRunning = Math.Max(MostRunning, running);
                }
                // The first run returns at once. Later runs take 1.5 s, longer than the interval,
                // so a scheduler that fired regardless would overlap them and raise MostRunning
                // above 1.
                if (Interlocked.Increment(ref Runs) > 1)
                {
                    Thread.Sleep(1500);
                }
                Interlocked.Decrement(ref _running);
            }
        }
    }
}
