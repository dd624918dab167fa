using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Actions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Hub between the logic and its UI consumers: holds the pending prompts and the UI state the
    /// logic pushes, and turns the consumers' requests into events for the logic. Every event is
    /// raised synchronously on the calling thread; consumer events are held back while
    /// ShouldNotifyConsumer is false.
    /// </summary>
    public class ActionCenter : IActionCenterProvider, IActionCenterConsumer
    {
        private readonly PendingActions _pendingActions = new PendingActions();

        private string _displayName;
        private ConnectionStatus _connectionStatus = ConnectionStatus.Idle;
        private string _statusMessage;
        private List<VpnService> _services = new List<VpnService>();
        private List<LiveEntitlementsInfo> _entitlements = new List<LiveEntitlementsInfo>();
        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();
        private LiveTunServiceContract _tunServiceSettings;
        private bool _hasPendingVersionUpdate;
        private volatile bool _shouldNotifyConsumer = true;

        public event Action OnShutdown;
        public event LogoutDelegate OnLogout;
        public event Action OnReady;
        public event Action OnWipeData;
        public event Action<AppSettings> OnSettingsUpdated;
        public event Action<string> OnEncodedMimeUrlInvoked;
        public event Action<string> OnLocaleInvoked;
        public event Action OnReinitializeConnections;
        public event Action OnConfirmVersionUpdateInvoked;
        public event Action OnCleanUpState;

        public event Action OnPendingConsumerActionsUpdated;
        public event Action<ConnectionStatus> OnConnectionStatus;
        public event Action<string> OnStatusMessageUpdated;
        public event Action<string> OnDisplayNameUpdated;
        public event Action OnServiceUpdated;
        public event Action OnEntitlementUpdated;
        public event Action OnTunDriverSettingsChanged;
        public event Action OnPendingUpdateChanged;

        public bool ShouldNotifyConsumer
        {
            get { return _shouldNotifyConsumer; }
            set { _shouldNotifyConsumer = value; }
        }

        /// <summary>
        /// Stored without telling the consumers; a consumer changes it through SetAutoStart.
        /// </summary>
        public AppSettings AppSettings { get; set; }

        public Uri ControllerUrl { get; set; }
        public string IdentityProviderName { get; set; }

        /// <summary>
        /// Read and cleared by the controller URL step, which applies it to one controller only.
        /// </summary>
        public string OneTimeCaFingerprint { get; set; }

        public bool DeviceRingfence { get; set; }

        /// <summary>
        /// Every assignment is reported, even of the same value, so the logic can force a push.
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get { return _connectionStatus; }
            set
            {
                _connectionStatus = value;
                Log.Debug($"[ActionCenter: connection status '{value}']");
                NotifyConsumer(() => OnConnectionStatus?.Invoke(value));
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                NotifyConsumer(() => OnStatusMessageUpdated?.Invoke(value));
            }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                NotifyConsumer(() => OnDisplayNameUpdated?.Invoke(value));
            }
        }

        /// <summary>
        /// A copy of the assigned list is kept, and null is kept as an empty list, so consumers can
        /// enumerate it while the logic changes its own list.
        /// </summary>
        public List<VpnService> Services
        {
            get { return _services; }
            set
            {
                _services = value != null ? new List<VpnService>(value) : new List<VpnService>();
                NotifyConsumer(() => OnServiceUpdated?.Invoke());
            }
        }

        public List<LiveEntitlementsInfo> Entitlements
        {
            get { return _entitlements; }
            set
            {
                _entitlements = value != null ? new List<LiveEntitlementsInfo>(value) : new List<LiveEntitlementsInfo>();
                NotifyConsumer(() => OnEntitlementUpdated?.Invoke());
            }
        }

        /// <summary>
        /// Ring-fence rules travel with the entitlements, so a change is reported as an entitlement
        /// update.
        /// </summary>
        public List<RingfenceRuleContract> RingfenceRules
        {
            get { return _ringfenceRules; }
            set
            {
                _ringfenceRules = value != null ? new List<RingfenceRuleContract>(value) : new List<RingfenceRuleContract>();
                NotifyConsumer(() => OnEntitlementUpdated?.Invoke());
            }
        }

        public LiveTunServiceContract TunServiceSettings
        {
            get { return _tunServiceSettings; }
            set
            {
                _tunServiceSettings = value;
                NotifyConsumer(() => OnTunDriverSettingsChanged?.Invoke());
            }
        }

        public bool HasPendingVersionUpdate
        {
            get { return _hasPendingVersionUpdate; }
            set
            {
                _hasPendingVersionUpdate = value;
                NotifyConsumer(() => OnPendingUpdateChanged?.Invoke());
            }
        }

        /// <summary>
        /// Adds the action, or keeps its place when it is already pending, and tells the consumers
        /// in both cases, because a repeated request carries changed data such as an error.
        /// </summary>
        public void RequestNewInput(IAction action)
        {
            if (action == null)
            {
                Log.Warn("[ActionCenter: ignoring request for a null action]");
                return;
            }

            var added = _pendingActions.Add(action);
            Log.Debug($"[ActionCenter: {(added ? "new" : "updated")} action '{action.GetType().Name}']");
            NotifyConsumer(() => OnPendingConsumerActionsUpdated?.Invoke());
        }

        /// <summary>
        /// A silent removal does not tell the consumers; the next change they hear of includes it.
        /// Removing an action that is not pending changes nothing.
        /// </summary>
        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (action == null || !_pendingActions.Remove(action))
            {
                return;
            }

            Log.Debug($"[ActionCenter: removed action '{action.GetType().Name}', silent '{silent}']");
            if (!silent)
            {
                NotifyConsumer(() => OnPendingConsumerActionsUpdated?.Invoke());
            }
        }

        public List<IAction> GetPendingConsumerActions()
        {
            return _pendingActions.ToList();
        }

        /// <summary>
        /// Drops every pending action without cancelling it. Unlike CleanState, the logic is not
        /// told, so a queued state change stays queued.
        /// </summary>
        public void CleanUp()
        {
            if (_pendingActions.Clear())
            {
                Log.Debug("[ActionCenter: pending actions cleared]");
                NotifyConsumer(() => OnPendingConsumerActionsUpdated?.Invoke());
            }
        }

        /// <summary>
        /// Lifts any muting of the consumers and asks the logic to drop a queued state change; the
        /// pending actions are kept.
        /// </summary>
        public void CleanState()
        {
            Log.Debug("[ActionCenter: clean state]");
            ShouldNotifyConsumer = true;
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Reports every part of the state again, the pending actions last, so a consumer that just
        /// connected or was muted catches up.
        /// </summary>
        public void SendCurrentState()
        {
            if (!ShouldNotifyConsumer)
            {
                return;
            }

            OnConnectionStatus?.Invoke(_connectionStatus);
            OnStatusMessageUpdated?.Invoke(_statusMessage);
            OnDisplayNameUpdated?.Invoke(_displayName);
            OnServiceUpdated?.Invoke();
            OnEntitlementUpdated?.Invoke();
            OnTunDriverSettingsChanged?.Invoke();
            OnPendingUpdateChanged?.Invoke();
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        public void Ready()
        {
            OnReady?.Invoke();
        }

        public void Logout(ErrorMessage errorMessage, bool removeCredentials)
        {
            Log.Debug($"[ActionCenter: logout requested, removeCredentials '{removeCredentials}']");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        public void Shutdown()
        {
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// Stores new settings holding the choice and hands them to the logic.
        /// </summary>
        public void SetAutoStart(bool autoStart)
        {
            var settings = new AppSettings
            {
                AutoStart = autoStart
            };
            AppSettings = settings;
            OnSettingsUpdated?.Invoke(settings);
        }

        public void SetEncodedMimeUrl(string url)
        {
            OnEncodedMimeUrlInvoked?.Invoke(url);
        }

        public void SetLocale(string locale)
        {
            OnLocaleInvoked?.Invoke(locale);
        }

        public void ConfirmVersionUpdate()
        {
            OnConfirmVersionUpdateInvoked?.Invoke();
        }

        public void WipeData()
        {
            OnWipeData?.Invoke();
        }

        public void ReinitializeConnections()
        {
            OnReinitializeConnections?.Invoke();
        }

        private void NotifyConsumer(Action notify)
        {
            if (ShouldNotifyConsumer)
            {
                notify();
            }
        }
    }
}
