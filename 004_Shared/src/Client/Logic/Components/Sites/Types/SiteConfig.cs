using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Everything the tunnel service deploys: the sites, the certificates (CA as base64 DER,
    /// client certificate as base64 PKCS#12), DNS, ring-fence rules, tamper checks and the
    /// controllers to keep reachable. Its JSON is the "deploy" request.
    /// </summary>
    [DataContract]
    public class SiteConfig
    {
        public SiteConfig(List<Site> sites)
        {
            Sites = sites;
        }

        [DataMember(Name = "sites")]
        public List<Site> Sites { get; }

        [DataMember(Name = "ca")]
        public string CaCert { get; set; }

        [DataMember(Name = "p12")]
        public string ClientCertificateP12 { get; set; }

        [DataMember(Name = "dns-servers")]
        public List<string> DnsServers { get; set; }

        [DataMember(Name = "dns-search-domains")]
        public List<string> DnsSearchDomains { get; set; }

        [DataMember(Name = "block-local-dns")]
        public bool BlockLocalDnsRequests { get; set; }

        [DataMember(Name = "ringfence-rules")]
        public List<RingfenceContract> RingfenceRules { get; set; }

        [DataMember(Name = "verify-firewall")]
        public bool VerifyFirewall { get; set; }

        [DataMember(Name = "verify-routes")]
        public bool VerifyRoutes { get; set; }

        [DataMember(Name = "controllers")]
        public List<string> Controllers { get; set; }

        /// <summary>
        /// Certificates and SPA keys are left out, so the result is safe for logs.
        /// </summary>
        public override string ToString()
        {
            return $"Sites: [{string.Join(", ", Sites.Select(site => site.Name))}], DnsServers: [{Join(DnsServers)}], " +
                   $"DnsSearchDomains: [{Join(DnsSearchDomains)}], BlockLocalDnsRequests: {BlockLocalDnsRequests}, " +
                   $"RingfenceRules: {RingfenceRules?.Count ?? 0}, VerifyFirewall: {VerifyFirewall}, VerifyRoutes: {VerifyRoutes}, " +
                   $"Controllers: [{Join(Controllers)}]";
        }

        private static string Join(List<string> values)
        {
            return values == null ? "" : string.Join(", ", values);
        }
    }
}
