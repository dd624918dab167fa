/*
 * Declares what a UI needs from the logic in three groups: change events, read-only state, and
 * commands that return nothing. Most events match a property or query of the same subject, such as
 * OnConnectionStatus with ConnectionStatus, OnDisplayNameUpdated with DisplayName, and
 * OnPendingConsumerActionsUpdated with GetPendingConsumerActions. Some events carry the new value;
 * others carry nothing, leaving the UI to read the matching property.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The UI's side of the action center: it reads the pending prompts and UI state, is told when
    /// they change, and passes the user's requests on to the logic.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event Action OnPendingConsumerActionsUpdated;
        event Action<ConnectionStatus> OnConnectionStatus;
        event Action<string> OnStatusMessageUpdated;
        event Action<string> OnDisplayNameUpdated;
        event Action OnServiceUpdated;
        event Action OnEntitlementUpdated;
        event Action OnTunDriverSettingsChanged;
        event Action OnPendingUpdateChanged;

        AppSettings AppSettings { get; }
        string DisplayName { get; }
        ConnectionStatus ConnectionStatus { get; }
        Uri ControllerUrl { get; }
        string IdentityProviderName { get; }
        string StatusMessage { get; }
        List<VpnService> Services { get; }
        List<LiveEntitlementsInfo> Entitlements { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        LiveTunServiceContract TunServiceSettings { get; }
        bool HasPendingVersionUpdate { get; }

        /// <summary>
        /// Returns the prompts waiting on the user, as IAction objects.
        /// </summary>
        List<IAction> GetPendingConsumerActions();

        void Ready();

        void Logout(ErrorMessage errorMessage, bool removeCredentials);

        void Shutdown();

        void SetAutoStart(bool autoStart);

        void SetEncodedMimeUrl(string url);

        void SetLocale(string locale);

        void ConfirmVersionUpdate();

        void WipeData();

        void ReinitializeConnections();
    }
}
