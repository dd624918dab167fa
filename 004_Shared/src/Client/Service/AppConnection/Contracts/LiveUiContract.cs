/*
 * Aggregates the whole UI state sent to the app: status, user, tasks, services, tunnel settings,
 * entitlements, versions, settings and ringfence rules. Collections and nested contracts start
 * non-null, and the status starts as "disconnected". A fresh instance therefore serializes without
 * null sections, apart from the members set internally.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Extensions;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveUiContract
  {
    /// <summary>
    /// Tasks and Services are object lists, so action or service contracts of any type can be mixed
    /// in them.
    /// </summary>
    [DataMember(Name = "tasks")]
    public List<object> Tasks = new List<object>();

    [DataMember(Name = "status")]
    public string Status = "disconnected";

    [DataMember(Name = "statusMessage")]
    public string StatusMessage = "";

    /// <summary>
    /// ControllerUrl, IdentityProviderName, the tunnel settings and the pending-update flag have
    /// internal setters and start null or false.
    /// </summary>
    [DataMember(Name = "controllerUrl")]
    public string ControllerUrl { get; internal set; }

    [DataMember(Name = "identityProviderName")]
    public string IdentityProviderName { get; internal set; }

    [DataMember(Name = "user")]
    public LiveUserContract User = new LiveUserContract();

    [DataMember(Name = "services")]
    public List<object> Services = new List<object>();

    [DataMember(Name = "tunSettings")]
    public LiveTunServiceContract LiveTunServiceContract { get; internal set; }

    [DataMember(Name = "entitlements")]
    public List<LiveEntitlementsInfo> Entitlements = new List<LiveEntitlementsInfo>();

    [DataMember(Name = "versions")]
    public LiveProductVersionsContract Versions = new LiveProductVersionsContract();

    [DataMember(Name = "settings")]
    public LiveAppSettingsContract Settings = new LiveAppSettingsContract();

    [DataMember(Name = "ringfenceRules")]
    public List<RingfenceRuleContract> RingfenceRules = new List<RingfenceRuleContract>();

    [DataMember(Name = "hasPendingVersionUpdate")]
    public bool HasPendingVersionUpdate { get; internal set; }

    /// <summary>
    /// Leaves out the URL, provider name, tunnel settings, ringfence rules and pending-update flag.
    /// </summary>
    public override string ToString()
    {
      return string.Format(
        "Tasks: {0}, Status: {1}, User: {2}, Services: {3}, Entitlements: {4}, Versions: {5}, Settings: {6}", Tasks.ToArrayString(),
        Status, User, Services.ToArrayString(), Entitlements.ToArrayString(), Versions, Settings);
    }
  }
}
