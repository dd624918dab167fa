using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A ring-fence rule of the device, with its actions.
    /// </summary>
    [DataContract]
    public class RingfenceRuleContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "actions")]
        public List<RingfenceRuleActionContract> Actions { get; set; }
    }
}
