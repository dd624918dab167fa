using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device claim the controller wants collected: Command names the check and Parameters its
    /// arguments ("path" or "name").
    /// </summary>
    [DataContract]
    public class OnDemandClaimContract
    {
        [DataMember(Name = "claimName")]
        public string ClaimName { get; set; }

        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
