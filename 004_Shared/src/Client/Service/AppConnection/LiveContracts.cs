/*
 * Data contracts describing the user's entitlements as serialized to the UI, with JSON member
 * names set by DataMember. They hold the site name and connected gateway plus a list of
 * entitlement entries. Each entry carries a display name, its conditions and its allowed actions.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Shared.Utility.Version;
using Shared.Client.Url;

namespace Shared.Client.Service.AppConnection
{
    [DataContract]
    public class LiveEntitlementsInfo
    {
        [DataMember(Name = "siteName")]
        public string SiteName { get; set; }

        [DataMember(Name = "connectedGateway")]
        public string ConnectedGateway { get; set; }

        [DataMember(Name = "entitlements")]
        public List<LiveEntitlementEntryContract> Entitlements { get; set; }
    }

    [DataContract]
    public class LiveEntitlementEntryContract
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "actions")]
        public List<LiveEntitlementActionContract> Actions { get; set; }

        [DataMember(Name = "conditions")]
        public List<string> Conditions { get; set; }
    }

    /// <summary>
    /// One allowed action of an entitlement: its action name, subtype, and hosts, ports and types,
    /// all kept as plain strings.
    /// </summary>
    [DataContract]
    public class LiveEntitlementActionContract
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }

        [DataMember(Name = "subtype")]
        public string Subtype { get; set; }

        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }

        [DataMember(Name = "ports")]
        public List<string> Ports { get; set; }

        [DataMember(Name = "types")]
        public List<string> Types { get; set; }
    }
}
