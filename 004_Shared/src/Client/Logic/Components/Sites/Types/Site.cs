/*
 * Carries one site's deployment data for DataContract serialization, with wire names in kebab case
 * such as entitlement-based-routing and excluded-routes. The constructor stores every argument as
 * given, so the lists are the caller's own instances and nothing is checked for null. All fields
 * are readonly, so code cannot replace them after construction.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One entitled site as deployed to the tunnel service: its allocated addresses, its gateways
    /// to choose from by weight, its routes and its SPA settings.
    /// </summary>
    [DataContract]
    public class Site
    {
        [DataMember(Name = "name")]
        public readonly string Name;
        [DataMember(Name = "ip4")]
        public readonly string Ip4;
        [DataMember(Name = "ip6")]
        public readonly string Ip6;
        [DataMember(Name = "gateways")]
        public readonly List<Gateway.Types.Gateway> Gateways;
        [DataMember(Name = "entitlement-based-routing")]
        public readonly bool EntitlementBasedRouting;
        [DataMember(Name = "routes")]
        public readonly List<string> Routes;
        [DataMember(Name = "excluded-routes")]
        public readonly List<string> ExcludedRoutes;
        [DataMember(Name = "spa")]
        public readonly SpaConfigWithMode Spa;

        public Site(string name, string ip4, string ip6, List<Gateway.Types.Gateway> gateways, bool entitlementBasedRouting,
            List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spa)
        {
            Name = name;
            Ip4 = ip4;
            Ip6 = ip6;
            Gateways = gateways;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            Spa = spa;
        }
    }
}
