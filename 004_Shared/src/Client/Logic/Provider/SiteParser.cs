using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Parser for turning an EntitlementToken into a Site class.
    /// </summary>
    public static class SiteParser
    {
        /// <summary>
        /// A factory for converting EntitlementTokens to Sites.
        /// </summary>
        /// <param name="entitlementToken">The ET in question.</param>
        /// <param name="spaConfigWithMode">SPA configuration along with how SPA is applied.</param>
        /// <returns>The site initialized.</returns>
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var siteName = entitlementToken.SiteInfo.Name;
            // Missing route lists become empty lists, so Site never receives null for routes or
            // exclusions.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            var allocatedIPv4 = entitlementToken.EntitlementInfo.AllocatedIpv4;
            var allocatedIPv6 = entitlementToken.EntitlementInfo.AllocatedIpv6;
            // The protocol enum is lower-cased as text before it reaches the Gateway, so the name
            // casing matters downstream.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(gatewayInfo => new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.VpndUrl, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
            return new Site(siteName, allocatedIPv4, allocatedIPv6, gateways, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
