/*
 * Data contract for one control channel message to the TUN driver. Its fields serialize under the
 * names id, site-id and message.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.TunDriver.Contracts
{
    [DataContract]
    public class TunDriverControlChannelMessageContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "site-id")]
        public string SiteId { get; set; }
        [DataMember(Name = "message")]
        public object Message { get; set; }
    }
}
