using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The logic's side of the action center: it pushes prompts and UI state here and receives the
    /// UI's requests as events.
    /// </summary>
    public interface IActionCenterProvider
    {
        event Action OnShutdown;
        event LogoutDelegate OnLogout;
        event Action OnReady;
        event Action OnWipeData;
        event Action<AppSettings> OnSettingsUpdated;
        event Action<string> OnEncodedMimeUrlInvoked;
        event Action<string> OnLocaleInvoked;
        event Action OnReinitializeConnections;
        event Action OnConfirmVersionUpdateInvoked;
        event Action OnCleanUpState;

        AppSettings AppSettings { get; set; }
        string DisplayName { get; set; }
        ConnectionStatus ConnectionStatus { get; set; }
        Uri ControllerUrl { get; set; }
        string IdentityProviderName { get; set; }
        string StatusMessage { get; set; }
        string OneTimeCaFingerprint { get; set; }
        List<VpnService> Services { get; set; }
        List<LiveEntitlementsInfo> Entitlements { get; set; }
        List<RingfenceRuleContract> RingfenceRules { get; set; }
        bool DeviceRingfence { get; set; }
        LiveTunServiceContract TunServiceSettings { get; set; }
        bool HasPendingVersionUpdate { get; set; }

        /// <summary>
        /// While false, state changes are stored but the UI side is not told about them.
        /// </summary>
        bool ShouldNotifyConsumer { get; set; }

        void RequestNewInput(IAction action);

        void RemoveRequest(IAction action, bool silent = false);

        void CleanUp();

        void SendCurrentState();
    }
}
