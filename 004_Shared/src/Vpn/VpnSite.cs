using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// A site of the deployment as the service side reads it from the "deploy" JSON.
    /// </summary>
    public class VpnSite : Site
    {
        public VpnSite(string name, string ip4, string ip6, List<Client.Logic.Components.Gateway.Types.Gateway> gateways, bool entitlementBasedRouting,
            List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spa)
            : base(name, ip4, ip6, gateways, entitlementBasedRouting, routes, excludedRoutes, spa)
        {
        }
    }
}
