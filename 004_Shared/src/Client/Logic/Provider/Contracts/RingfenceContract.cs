using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Provider.Contracts
{
    /// <summary>
    /// One action of a ring-fence rule as deployed to the tunnel service. Ports holds the ICMP
    /// types for a rule that has no ports.
    /// </summary>
    [DataContract]
    public class RingfenceContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "direction")]
        public string Direction { get; set; }

        [DataMember(Name = "protocol")]
        public string Protocol { get; set; }

        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }

        [DataMember(Name = "ports")]
        public List<string> Ports { get; set; }
    }
}
