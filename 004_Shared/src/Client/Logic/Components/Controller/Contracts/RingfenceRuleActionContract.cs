using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One action of a ring-fence rule. Types holds the ICMP types of a rule without ports.
    /// </summary>
    [DataContract]
    public class RingfenceRuleActionContract
    {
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

        [DataMember(Name = "types")]
        public List<string> Types { get; set; }
    }
}
