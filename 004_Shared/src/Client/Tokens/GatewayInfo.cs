using System;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// One gateway of a site, as listed in the site's entitlement token.
    /// </summary>
    [DataContract]
    public class GatewayInfo
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Where the tun service builds the tunnel.
        /// </summary>
        [DataMember(Name = "vpndUrl")]
        public string VpndUrl { get; set; }

        [DataMember(Name = "vpnProtocol")]
        public VpnProtocol VpnProtocol { get; set; }

        /// <summary>
        /// Preference among the site's gateways.
        /// </summary>
        [DataMember(Name = "weight")]
        public int Weight { get; set; }

        /// <summary>
        /// Where the control channel (login, token updates, remedies) is reached.
        /// </summary>
        [DataMember(Name = "controlChannelUrl")]
        public Uri ControlChannelUrl { get; set; }
    }
}
