using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// The service-side view of a SiteConfig's "deploy" JSON: the sites and the DNS settings.
    /// Two deployments are equal when they serialise alike.
    /// </summary>
    [DataContract]
    public class VpnDeployment
    {
        [DataMember(Name = "sites")]
        public List<VpnSite> Sites { get; set; }

        [DataMember(Name = "dns-servers")]
        public List<string> DnsServers { get; set; }

        [DataMember(Name = "dns-search-domains")]
        public List<string> SearchDomains { get; set; }

        public override bool Equals(object obj)
        {
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
