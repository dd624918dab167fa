/*
 * Data-contract record that names a gateway by site id and gateway id and serializes them under
 * the keys id, site-id and gw-id; the constructor always sets the id member to a fixed constant.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public class DisconnectedGateway
    {
        [DataMember(Name = "id")]
        public readonly string ConfigId;
        [DataMember(Name = "site-id")]
        public readonly string SiteId;
        [DataMember(Name = "gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
