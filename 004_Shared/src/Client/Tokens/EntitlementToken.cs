using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// An entitlement token for one site, a JWT. Its payload gives the site ("site"), what is
    /// assigned on it ("entitlement"), its id ("jti") and its lifetime ("iat", "exp").
    /// </summary>
    public class EntitlementToken
    {
        /// <summary>
        /// Throws ArgumentException when the token cannot be read or names no site.
        /// </summary>
        public EntitlementToken(string raw)
        {
            var payload = TokenParser.ParsePayload(raw);

            Raw = raw;
            TokenId = TokenParser.ReadString(payload, "jti");
            IssuedAt = TokenParser.ReadTime(payload, "iat");
            ExpiresAt = TokenParser.ReadTime(payload, "exp");

            var site = payload["site"] as JObject;
            if (site == null)
            {
                throw new ArgumentException("The entitlement token names no site.");
            }

            try
            {
                SiteInfo = site.ToObject<SiteInfo>();
                EntitlementInfo = (payload["entitlement"] as JObject)?.ToObject<EntitlementInfo>() ?? new EntitlementInfo();
            }
            catch (JsonException e)
            {
                throw new ArgumentException("The entitlement token could not be read. " + e.Message, e);
            }
        }

        /// <summary>
        /// The token as received, sent on to the site's gateways.
        /// </summary>
        public string Raw { get; }

        /// <summary>
        /// The "jti" claim, which revocation and renewal notices refer to.
        /// </summary>
        public string TokenId { get; }

        public SiteInfo SiteInfo { get; }

        /// <summary>
        /// Never null; empty when the token assigns nothing.
        /// </summary>
        public EntitlementInfo EntitlementInfo { get; }

        /// <summary>
        /// UTC issue time, or null when the token does not say.
        /// </summary>
        public DateTime? IssuedAt { get; }

        /// <summary>
        /// UTC expiry, or null when the token does not expire by time.
        /// </summary>
        public DateTime? ExpiresAt { get; }
    }
}
