using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The site an entitlement token grants access to, read from the token's "site" claim.
    /// </summary>
    [DataContract]
    public class SiteInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The control-channel API version the site's gateways speak.
        /// </summary>
        [DataMember(Name = "apiVersion")]
        public int ApiVersion { get; set; }

        /// <summary>
        /// Null when the token lists no routes.
        /// </summary>
        [DataMember(Name = "routes")]
        public List<string> Routes { get; set; }

        /// <summary>
        /// Null when the token lists no exclusions.
        /// </summary>
        [DataMember(Name = "excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        [DataMember(Name = "entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        /// <summary>
        /// The site's SPA key, or null when the site uses no SPA.
        /// </summary>
        [DataMember(Name = "spaKey")]
        public string SpaKey { get; set; }

        /// <summary>
        /// Never null after reading: a token without gateways gives an empty list.
        /// </summary>
        [DataMember(Name = "gateways")]
        public List<GatewayInfo> Gateways { get; set; }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Gateways = Gateways ?? new List<GatewayInfo>();
        }
    }
}
