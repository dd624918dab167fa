using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Service.AppConnection;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The reply to an authorization (R5): one entitlement token (a JWT) per entitled site, and
    /// what goes with them.
    /// </summary>
    [DataContract]
    public class AuthorizationResponseContract
    {
        [DataMember(Name = "entitlementTokens")]
        public List<string> EntitlementTokens { get; set; }

        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; }

        [DataMember(Name = "uiInfos")]
        public List<LiveEntitlementsInfo> UiInfos { get; set; }

        [DataMember(Name = "messageOfTheDay")]
        public string MessageOfTheDay { get; set; }

        [DataMember(Name = "clientUpdateUrl")]
        public string ClientUpdateUrl { get; set; }

        [DataMember(Name = "tamperProofing")]
        public bool TamperProofing { get; set; }
    }
}
