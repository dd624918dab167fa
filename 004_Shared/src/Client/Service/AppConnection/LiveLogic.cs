/*
 * Turns the action center's state into the LiveUiContract shown by the UI, and routes UI commands
 * back into the action center. Every change event from the consumer rebuilds the whole contract
 * and hands it to the app's Save, and GetStatus returns the same snapshot on request. Both build
 * it under _lock. Pending consumer actions get string ids through a bidirectional map, so the UI
 * can later cancel or answer a task by id and FindAction resolves it back to the same action
 * object. The remaining commands forward straight to the consumer.
 */
using System.Linq;
using Shared.Base.Communication;
using Shared.Base.Network;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Service.AppConnection.Contracts.Incoming;
using Shared.Client.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Utility.Version;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Url;
using Shared.Client.Resources;
using Shared.Utility.Thread;

namespace Shared.Client.Service.AppConnection
{
    public class LiveLogic
    {
        readonly ILiveApp _app;
        readonly bool _useLimitedRpc;
        readonly object _lock = new object();

        public IActionCenterConsumer Consumer { get; }
        /// <summary>
        /// Maps each pending action to the id sent to the UI, and back. Entries are added the first
        /// time an action is seen; this class never removes them.
        /// </summary>
        readonly BiDirectionalDictionary<IAction> _actionToUi;

        /// <summary>
        /// Static, so ids keep increasing across all LiveLogic instances; the first id handed out
        /// is "1".
        /// </summary>
        static int _uniqueId = 0;

        public LiveLogic(IActionCenterConsumer actionCenter, ILiveApp app, bool useLimitedRpc = false)
        {
            _app = app;
            _useLimitedRpc = useLimitedRpc;
            _actionToUi = new BiDirectionalDictionary<IAction>();
            this.Consumer = actionCenter;

            // Each subscribed event triggers a full rebuild and broadcast. The lambdas ignore
            // their argument because the contract is read back from the consumer.
            Consumer.OnPendingConsumerActionsUpdated += SendUiRootModel;
            Consumer.OnConnectionStatus += status => SendUiRootModel();
            Consumer.OnStatusMessageUpdated += statusMessage => SendUiRootModel();
            Consumer.OnDisplayNameUpdated += name => SendUiRootModel();
            Consumer.OnServiceUpdated += SendUiRootModel;
            Consumer.OnEntitlementUpdated += SendUiRootModel;
            Consumer.OnTunDriverSettingsChanged += SendUiRootModel;
            Consumer.OnPendingUpdateChanged += SendUiRootModel;
        }

        static string GenerateNewId()
        {
            _uniqueId++;
            return _uniqueId.ToString();
        }

        public void Ready()
        {
            Log.Info("UI is ready.");
            Consumer.Ready();
        }

        public LiveUiContract GetStatus()
        {
            lock (this._lock)
            {
                return CreateLiveUiContract();
            }
        }

        /// <summary>
        /// Throws for an id that is not in the map instead of returning null.
        /// </summary>
        private IAction FindAction(string id)
        {
            IAction action;
            if (!_actionToUi.GetObjectFromId(id, out action))
            {
                throw new Exception("Could not find task:" + id);
            }

            return action;
        }

        public void CancelTask(string id)
        {
            Log.Debug($"[CancelTask: id '{id}']");

            var task = FindAction(id);
            if (task == null) return;
            task.Cancel();            
        }

        /// <summary>
        /// FindAction sits outside the try, so an unknown id throws to the caller, while conversion
        /// or submit failures are only logged.
        /// </summary>
        public void FeedTask(string id, JContainer contract)
        {
            Log.Trace($"[FeedTask: id '{id}']");

            var task = FindAction(id);
            try
            {
                var type = task.ContractType;
                // Converts the JSON to the action's own contract type. A null contract, or a
                // result that is not a LiveActionContract, submits null.
                var model = contract?.ToObject(type) as LiveActionContract;
                task.SubmitResponse(model);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to convert or submit contract: " + ex.Message);
            }
        }

        /// <summary>
        /// Overridable; the base version fills in only the client version.
        /// </summary>
        protected virtual LiveProductVersionsContract GetProductVersions()
        {
            return new LiveProductVersionsContract()
            {
                Client = ApplicationVersion.Current().Version
            };
        }

        void SendUiRootModel()
        {
            lock (this._lock)
            {
                Log.Debug("[SendUiRootModel]");
                this._app.Save(CreateLiveUiContract());
            }
        }

        /// <summary>
        /// Both callers hold _lock, which covers reading consumer state and assigning ids in
        /// _actionToUi.
        /// </summary>
        LiveUiContract CreateLiveUiContract()
        {
            var services = Consumer.Services.Select(service => new LiveServiceContract
            {
                Name = service.Name,
                Connected = service.Connected,
                Gateway = service.ConnectedGateway
            }).Cast<object>().ToList();

            // Status is the connection status enum's name, lower-cased.
            var root = new LiveUiContract
            {
                ControllerUrl = UrlFormatter.UserifyControllerUrl(Consumer.ControllerUrl),
                IdentityProviderName = Consumer.IdentityProviderName,
                User = new LiveUserContract
                {
                    Name = Consumer.DisplayName
                },
                Status = Consumer.ConnectionStatus.ToString().ToLowerInvariant(),
                StatusMessage = Consumer.StatusMessage,
                Services = services,
                Entitlements = Consumer.Entitlements,
                Versions = GetProductVersions(),
                Settings = new LiveAppSettingsContract()
                {
                    AutoStart = Consumer.AppSettings?.AutoStart ?? false,
                    LimitedUi = _useLimitedRpc,
                },
                RingfenceRules = Consumer.RingfenceRules,
                LiveTunServiceContract = Consumer.TunServiceSettings,
                HasPendingVersionUpdate = Consumer.HasPendingVersionUpdate
            };

            // An action already seen keeps its id, and a new one takes the next counter value, so
            // a task's id stays stable across updates.
            foreach (var action in Consumer.GetPendingConsumerActions())
            {
                string actionId;
                if (!_actionToUi.GetIdFromObject(action, out actionId))
                {
                    actionId = GenerateNewId();
                    _actionToUi.AddObject(action, actionId);
                }

                root.Tasks.Add(action.CreateContract(actionId));
            }

            return root;
        }

        public void Logout(string reason)
        {
            Log.Info("Logout request received from UI.");
            var logoutReason = DisplayMessages.ParseReason(reason);
            // A reason that does not parse gives null, so logout passes no error message. The
            // second argument is true here but false in DisconnectSession.
            Consumer.Logout(logoutReason != null ? new ErrorMessage(logoutReason) : null, true);
        }

        public void DisconnectSession()
        {
            Log.Info("Quit request received from mobile UI.");
            Consumer.Logout(null, false);
        }

        public void Shutdown()
        {
            Consumer.Shutdown();
        }

        public void Kamikaze()
        {
            Log.Info("Kamikaze request received from UI.");
            // Ends the process at once, without going through Consumer.Shutdown.
            Process.GetCurrentProcess().Kill();
        }

        public void SetAutoStart(bool autoStart)
        {
            Consumer.SetAutoStart(autoStart);
        }

        public void SetEncodedMimeUrl(string url)
        {
            Consumer.SetEncodedMimeUrl(url);
        }

        public void SetLocale(string locale)
        {
            Consumer.SetLocale(locale);
        }

        public void ConfirmVersionUpdate()
        {
            Consumer.ConfirmVersionUpdate();
        }

        public void WipeData()
        {
            Consumer.WipeData();
        }

        public void ReinitializeConnections()
        {
            Consumer.ReinitializeConnections();
        }
    }
}
