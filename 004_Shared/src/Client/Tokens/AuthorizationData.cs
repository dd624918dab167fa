using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Service.AppConnection;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// What the controller granted on authorization: one entitlement token per site, and what
    /// goes with them. The lists start empty, never null.
    /// </summary>
    public class AuthorizationData
    {
        public List<EntitlementToken> Tokens { get; set; } = new List<EntitlementToken>();

        /// <summary>
        /// The entitlements per site as shown in the UI.
        /// </summary>
        public List<LiveEntitlementsInfo> UiInfos { get; set; } = new List<LiveEntitlementsInfo>();

        public List<RingfenceRuleContract> RingfenceRules { get; set; } = new List<RingfenceRuleContract>();

        /// <summary>
        /// Shown once after sign-in; null or empty for none.
        /// </summary>
        public string MessageOfTheDay { get; set; }

        /// <summary>
        /// Where a newer client can be downloaded; null or empty for none.
        /// </summary>
        public string ClientUpdateUrl { get; set; }

        /// <summary>
        /// Whether the tun service must verify the firewall and the routes.
        /// </summary>
        public bool TamperProofing { get; set; }
    }
}
