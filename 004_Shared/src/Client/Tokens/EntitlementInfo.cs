using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// What an entitlement token assigns to this client on its site, read from the token's
    /// "entitlement" claim.
    /// </summary>
    [DataContract]
    public class EntitlementInfo
    {
        /// <summary>
        /// The tunnel's IPv4 address on the site, or null.
        /// </summary>
        [DataMember(Name = "allocatedIpv4")]
        public string AllocatedIpv4 { get; set; }

        /// <summary>
        /// The tunnel's IPv6 address on the site, or null.
        /// </summary>
        [DataMember(Name = "allocatedIpv6")]
        public string AllocatedIpv6 { get; set; }
    }
}
