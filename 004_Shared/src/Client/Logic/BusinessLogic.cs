/*
 * Runs the client's main loop as a state machine that moves between idle, logging-in, logged-in
 * and disconnecting states. It reacts to events from the token and action-center providers. Event
 * handlers mostly record a queued state or a flag. Start's loop applies them at the beginning of
 * each tick and then lets the current state process. PrepareState and DiscardState build and tear
 * down the per-state components (login, TUN driver, sites, controller, idle and remedy logic),
 * which live in shared fields. Those fields are only valid while the matching state is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.StateMachine.Control.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Exists only between the LoggingInState's PrepareState and DiscardState, so it is null at
        /// other times.
        /// </summary>
        private LoginLogic _loginLogic;
        private Components.Controller.ControllerLogic _controllerLogic;
        private TunDriverLogic _tunDriverLogic;

        private ActionLifeCycleLogic _actionLifeCycleLogic;

        private readonly RemedyLogicFactory _remedyLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly TunDriverLogicFactory _tunDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly UserApprovalLogic _userApprovalLogic;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;

        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;

        /// <summary>
        /// Reports Idle only when the TUN driver, controller and sites logic are all Idle, and
        /// Working otherwise.
        /// </summary>
        public LogicStatus Status
        {
            get
            {
                // The fold starts at Idle and stays Idle only while every pair is Idle: for Idle,
                // Working, Idle it goes Idle, then Working, then Working, because once Working is
                // in the pair the result never returns to Idle.
                return new List<LogicStatus>()
                {
                    _tunDriverLogic.Status,
                    _controllerLogic.Status,
                    _sitesLogic.Status
                }.Aggregate(LogicStatus.Idle,
                    (acc, status) =>
                        new List<LogicStatus> { acc, status }.All(s => s == LogicStatus.Idle)
                            ? LogicStatus.Idle
                            : LogicStatus.Working);
            }
        }

        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        /// <summary>
        /// Set only by Dispose, so a late entitlement update does not start a version update while
        /// the object is being torn down.
        /// </summary>
        private bool _disposing;
        private IClientIdleLogic _clientIdleLogic;
        /// <summary>
        /// Delay between loop ticks, passed to Thread.Sleep and so taken as milliseconds.
        /// </summary>
        private readonly int _processLoopWait;

        /// <summary>
        /// Captured by HandleOnLogout and read later in ProcessDisconnecting, because the logout
        /// itself happens on a later tick.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set by RefreshConnectionStatus and cleared by Process after it pushes the current status
        /// to the action center once.
        /// </summary>
        private bool _updateConnectionStatus;
        /// <summary>
        /// The active state, which Process drives each tick and which decides through DoTransition
        /// whether a change is allowed.
        /// </summary>
        private IInternalState _internalState;
        /// <summary>
        /// A state requested by an event handler, applied and cleared at the start of the next
        /// Process tick so transitions happen on the loop thread.
        /// </summary>
        private IInternalState _queuedState;

        /// <summary>
        /// Error handed to the login logic on the next ProcessLoggingIn call and cleared right
        /// after, so it is shown only once.
        /// </summary>
        private ErrorMessage _loginErrorMessage;

        private LoginData _loginData;
        /// <summary>
        /// A controller URL that arrived while no login logic existed, consumed by the next
        /// LoggingInState preparation.
        /// </summary>
        private string _mimeUrl;
        /// <summary>
        /// Cleared by Logout, so any login logic created after an explicit logout is told not to
        /// log in automatically.
        /// </summary>
        private bool _shouldAutoLogin = true;
        /// <summary>
        /// The last service list sent to the UI, kept so UpdateAvailableServices can skip sending
        /// an unchanged list.
        /// </summary>
        private List<VpnService> _currentServices = new List<VpnService>();

        /// <summary>
        /// Convenience overload that takes the settings manager, secure storage and platform tools
        /// from the app configuration.
        /// </summary>
        public BusinessLogic(
            LoginLogicFactory loginLogicFactory,
            TunDriverLogicFactory tunDriverLogicFactory,
            RemedyLogicFactory remedyLogicFactory,
            ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory,
            SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory,
            AppConfiguration appConfig,
            UserApprovalLogic userApprovalLogic,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            ISystemInformationProvider systemInformationProvider,
            bool waitForReady = true
            )
            : this(
                loginLogicFactory,
                tunDriverLogicFactory,
                remedyLogicFactory,
                controllerLogicFactory,
                sitesLogicFactory,
                siteStatusProviderFactory,
                clientIdleLogicFactory,
                appConfig.SettingsManager,
                appConfig.SecureStorage,
                appConfig.PlatformTools,
                userApprovalLogic,
                versionUpdateLogic,
                tokenProvider,
                actionCenterProvider,
                certificateProvider,
                systemInformationProvider,
                waitForReady)
        {
        }

        /// <summary>
        /// Wires up dependencies and subscribes to provider events, then enters the initial state;
        /// waitForReady false skips waiting for the UI and starts logging in at once.
        /// </summary>
        public BusinessLogic(
            LoginLogicFactory loginLogicFactory,
            TunDriverLogicFactory tunDriverLogicFactory,
            RemedyLogicFactory remedyLogicFactory,
            ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory,
            SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            IPlatformTools platformTools,
            UserApprovalLogic userApprovalLogic,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            ISystemInformationProvider systemInformationProvider,
            bool waitForReady = true)
        {
            _loginLogicFactory = loginLogicFactory;
            _tunDriverLogicFactory = tunDriverLogicFactory;
            _remedyLogicFactory = remedyLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _userApprovalLogic = userApprovalLogic;
            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;
            _systemInformationProvider = systemInformationProvider;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _platformTools = platformTools;
            // A current state must exist before UpdateInternalState below, because that method
            // calls DoTransition on it.
            _internalState = new IdleState(this);
            _loginData = new LoginData(systemInformationProvider.DeviceInfo);
            // Read once here, so later changes to LogicTimeout do not alter the loop delay.
            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;

            tokenProvider.OnClaimsTokenUpdated += TokenProviderOnClaimsTokenUpdated;
            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;

            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnEncodedMimeUrlInvoked += HandleOnEncodedMimeUrlInvoked;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnReinitializeConnections += HandleOnReinitializeConnections;
            actionCenterProvider.OnConfirmVersionUpdateInvoked += HandleOnConfirmVersionUpdateInvoked;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;

            // Publishes the stored auto-start setting so the UI shows it; HandleOnSettingsUpdate
            // writes changes back.
            actionCenterProvider.AppSettings = new AppSettings()
            {
                AutoStart = settingsManager.AutoStart
            };

            var initialState = waitForReady
                ? (IInternalState)new IdleState(this)
                : new LoggingInState(this);
            UpdateInternalState(initialState, updateUi: true);
        }

        /// <summary>
        /// Null tokens are ignored, so the displayed name is kept rather than cleared.
        /// </summary>
        private void TokenProviderOnClaimsTokenUpdated(Shared.Client.Tokens.ClaimsToken claimsToken)
        {
            if (claimsToken != null)
            {
                UpdateDisplayName(
                    claimsToken.Info.FirstName,
                    claimsToken.Info.LastName,
                    claimsToken.Info.Username);
            }
        }

        /// <summary>
        /// Prefers the full name and falls back to the username only when both name parts are
        /// empty. First "A" with last "B" gives "A B", first "A" alone gives "A " with a trailing
        /// space, and both empty gives the username.
        /// </summary>
        private void UpdateDisplayName(string firstName, string lastName, string username)
        {
            var displayName = "";
            var hasFirstName = !string.IsNullOrEmpty(firstName);
            var hasLastName = !string.IsNullOrEmpty(lastName);
            if (hasFirstName)
            {
                displayName += firstName + " ";
            }
            if (hasLastName)
            {
                displayName += lastName;
            }
            if (displayName == string.Empty)
            {
                displayName = username;
            }

            _actionCenterProvider.DisplayName = displayName;
        }

        /// <summary>
        /// Runs only while logged in, because it uses the controller and remedy logic that exist
        /// only in that state.
        /// </summary>
        private void HandleTokenConsumables(Shared.Client.Tokens.AuthorizationData authorizationData)
        {
            if (!(_internalState is LoggedInState))
            {
                return;
            }

            var consumables = new List<IConsumable>();

            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                consumables.Add(
                    new Components.Controller.Types.MotdConsumable(authorizationData.MessageOfTheDay)
                );
            }

            if (_controllerLogic.PasswordWarning != null)
            {
                consumables.Add(
                    new Components.Controller.Types.PasswordWarningConsumable(
                        _controllerLogic.PasswordWarning.Message,
                        _controllerLogic.PasswordWarning.Expires
                    ));
                // Clearing the warning after queueing it keeps the same warning from being queued
                // again on the next token update.
                _controllerLogic.ClearPasswordWarning();
            }

            // Called even with an empty list when there is neither a message of the day nor a
            // password warning.
            _actionLifeCycleLogic.Consume(consumables);
        }

        /// <summary>
        /// Pushes ringfence and entitlement data to the UI and then starts a client update if the
        /// token carries an update URL.
        /// </summary>
        private void TokenProviderOnEntitlementTokenUpdated(Tokens.AuthorizationData authorizationData)
        {
            if (authorizationData == null)
            {
                return;
            }

            HandleTokenConsumables(authorizationData);

            // The device counts as ringfenced as soon as at least one rule is present.
            _actionCenterProvider.DeviceRingfence = authorizationData.RingfenceRules.Count > 0;
            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.Entitlements = authorizationData.UiInfos;

            Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        /// <summary>
        /// Disposes whatever components currently exist, each with a null check because they depend
        /// on the state, then stops the loop through Shutdown.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            // Set first so an entitlement update that arrives during teardown does not trigger a
            // version update.
            _disposing = true;
            _loginErrorMessage = null;
            _tunDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();

            Shutdown();
            _tokenProvider.OnClaimsTokenUpdated -= TokenProviderOnClaimsTokenUpdated;

            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Clears session data shown in the UI and the tokens. It does not dispose components;
        /// DiscardState does that when the states change.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");

            _shouldAutoLogin = false;

            _currentServices.Clear();
            // Passes the same list instance that was just cleared, so the UI receives an empty
            // service list.
            _actionCenterProvider.Services = _currentServices;

            _tokenProvider.CleanUp();
            _actionCenterProvider.Entitlements = new List<Service.AppConnection.LiveEntitlementsInfo>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();

            Log.Info("Logout done.");
        }

        /// <summary>
        /// Loop condition for Start; cleared by Shutdown and HandleOnShutdown, and ProcessLoggingIn
        /// also checks it before entering LoggedInState.
        /// </summary>
        private bool _keepRunning = true;

        /// <summary>
        /// Stops the loop after its current tick and disposes any login logic that is in progress.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread and runs one Process tick every _processLoopWait until
        /// _keepRunning becomes false.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info("ApplicationVersion: " + Shared.Utility.Version.ApplicationVersion.Current()?.Version);
            Log.Info("OSVersion: " + Environment.OSVersion);
            Log.Info("RuntimeVersion: " + Environment.Version);

            while (_keepRunning)
            {
                var currentTime = Time.GetTimeInSecondsSinceStart();
                Process(currentTime);
                Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// One tick: it applies any queued state first so the state that processes is the latest
        /// requested one. It then pushes the connection status only when a refresh was requested.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();

            _internalState.Process(currentTime);

            if (!_updateConnectionStatus)
            {
                return;
            }

            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        /// <summary>
        /// Creates the components a state needs as it becomes active; states other than logging in
        /// and logged in need nothing here.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.GetType()}'");

            var loggingInState = internalState as LoggingInState;
            if (loggingInState != null)
            {
                // A new LoginData for each login attempt, so values from an earlier session are
                // not reused.
                _loginData = new LoginData(_systemInformationProvider.DeviceInfo);

                string mimeUrl = null;
                // The stored URL is used once and cleared, so a later login attempt starts without
                // it.
                if (!string.IsNullOrEmpty(_mimeUrl))
                {
                    mimeUrl = _mimeUrl;
                    _mimeUrl = null;
                }

                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, mimeUrl);
            }

            var loggedInState = internalState as LoggedInState;
            // The order follows the dependencies: the site status provider feeds the TUN driver
            // and sites logic, and the remedy logic must exist before the sites logic that
            // receives it.
            if (loggedInState != null)
            {
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);
                _tunDriverLogic = _tunDriverLogicFactory.Create(_siteStatusProvider);
                _tunDriverLogic.OnTunDriverSettingsChanged += HandleOnTunDriverSettingsChanged;

                _actionLifeCycleLogic = _remedyLogicFactory.Create(_loginData);
                // Replays consumables gathered during login into the new lifecycle logic.
                _actionLifeCycleLogic.Consume(_loginData.Consumables);

                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _actionLifeCycleLogic);
                _controllerLogic = _controllerLogicFactory.Create(_loginData);
                _controllerLogic.OnLogout += HandleOnLogout;

                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;

                // Requests the site configuration only after every consumer of the provider has
                // been created.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        private void HandleOnTunDriverSettingsChanged(LiveTunServiceContract settings)
        {
            _actionCenterProvider.TunServiceSettings = settings;
        }

        /// <summary>
        /// Tears down what a state owned as it is left. The TUN driver, site status provider and
        /// sites logic outlive LoggedInState and are released only when DisconnectingState is
        /// discarded.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.GetType()}'");

            var loggingInState = internalState as LoggingInState;
            if (loggingInState != null)
            {
                _loginLogic?.Dispose();
                _loginLogic = null;
            }

            var loggedInState = internalState as LoggedInState;
            if (loggedInState != null)
            {
                _tunDriverLogic.OnTunDriverSettingsChanged -= HandleOnTunDriverSettingsChanged;

                // The lifecycle logic is only dereferenced here, not disposed.
                _actionLifeCycleLogic = null;

                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;

                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            var disconnectingState = internalState as DisconnectingState;
            if (disconnectingState != null)
            {
                _tunDriverLogic?.Dispose();
                _tunDriverLogic = null;

                _siteStatusProvider?.Dispose();
                _siteStatusProvider = null;

                _sitesLogic?.Dispose();
                _sitesLogic = null;

                // Login data is dropped last; PrepareState creates a new instance for the next
                // LoggingInState.
                _loginData = null;
            }
        }

        /// <summary>
        /// Per-tick work while logged in. It does nothing when the platform reports that the client
        /// should not be running. Otherwise it processes the idle, remedy, controller and TUN
        /// driver logic in that order and then syncs sites and services.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _actionLifeCycleLogic.Process(currentTime);
            _controllerLogic.Process(currentTime);
            ProcessTunDriver(currentTime);

            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);

            UpdateAvailableServices();
        }

        /// <summary>
        /// Drives one login step. On success it moves to LoggedInState and runs the first round of
        /// connected processing before the UI hears about the new state.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            // The pending error is passed once and then cleared, so it is not repeated on the next
            // step.
            var loggedIn = _loginLogic.Process(_loginErrorMessage);
            _loginErrorMessage = null;

            // A shutdown that arrives during login stops the switch to LoggedInState even if the
            // login succeeded.
            if (!loggedIn || !_keepRunning)
            {
                return;
            }

            // updateUi is false here so the UI is told only after the first processing round,
            // through NotifyNewState at the end.
            UpdateInternalState(
                new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout),
                updateUi: false);

            var shouldNotifyConsumer = _actionCenterProvider.ShouldNotifyConsumer;
            // Suppresses UI notifications during the first processing round; the finally block
            // restores the earlier flag even if processing throws.
            _actionCenterProvider.ShouldNotifyConsumer = false;

            try
            {
                ProcessTunDriver(currentTime);
                ProcessSubLogic(currentTime);
            }
            finally
            {
                _actionCenterProvider.ShouldNotifyConsumer = shouldNotifyConsumer;
            }

            NotifyNewState(_internalState);
        }

        /// <summary>
        /// Performs a logout requested earlier. It optionally removes stored credentials, then
        /// returns to LoggingInState and resends the full state to the UI.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");
            _actionCenterProvider.ShouldNotifyConsumer = false;

            // Only an explicit request with removeCredentials clears the certificate, the stored
            // credentials and the remember-me choice; logouts caused by driver errors or idleness
            // keep them.
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();

                var identityProvider = _settingsManager.GetSelectedProvider();

                var rememberMeProvider = identityProvider as Shared.Client.Logic.IdentityProviders.Interfaces.IRememberMe;

                // Only providers that implement IRememberMe have the flag turned off, and the
                // changed provider is saved back so the choice persists.
                if (rememberMeProvider != null)
                {
                    rememberMeProvider.SetRememberMe(false);
                    _settingsManager.SetSelectedProvider(identityProvider);
                }
            }

            Logout();

            // NotifyNewState inside this call forces a notification even though
            // ShouldNotifyConsumer is false at this point.
            UpdateInternalState(new LoggingInState(this), updateUi: true);

            _actionCenterProvider.CleanUp();
            _actionCenterProvider.ShouldNotifyConsumer = true;
            _actionCenterProvider.SendCurrentState();

            Log.Debug($"[ProcessLogic: disconnect complete, internalstate '{_internalState}']");
        }

        /// <summary>
        /// An incompatible driver API is only logged and the session continues. A driver
        /// malfunction queues a logout that keeps credentials and shows the driver's message at the
        /// next login.
        /// </summary>
        public void ProcessTunDriver(Time currentTime)
        {
            try
            {
                _tunDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + ex.Message);
            }
            catch (TunDriverMalfunctionException ex)
            {
                Log.Error("Error in TUN driver. Error: " + ex.Message);
                HandleOnLogout(false, new ErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// Applies a state queued by an event handler. A disconnect also clears the action center's
        /// state before the transition.
        /// </summary>
        private void UpdateToQueuedState()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}']");
            if (_queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }
            // The queued state is cleared even when DoTransition refuses the change, so a refused
            // request is not retried.
            UpdateInternalState(_queuedState, updateUi: true);
            _queuedState = null;
        }

        /// <summary>
        /// When the UI connects while idle, login starts on the next tick; in any other state the
        /// UI gets the current state again.
        /// </summary>
        private void HandleOnReady()
        {
            Log.Info("UI connected.");
            _versionUpdateLogic.CheckPostUpgrade();
            _userApprovalLogic.ShowUserApprovalIfNeeded();

            if (_internalState is IdleState)
            {
                _queuedState = new LoggingInState(this);
            }
            else
            {
                _actionCenterProvider.ShouldNotifyConsumer = true;
                _actionCenterProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Drops any pending transition, so a logout or login requested before the cleanup does not
        /// take effect.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _actionCenterProvider.ShouldNotifyConsumer = true;
            _queuedState = null;
        }

        /// <summary>
        /// Queues a disconnect rather than performing it, so the logout runs on the loop thread. A
        /// second request before the next tick replaces the flag and the message.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            _actionCenterProvider.ShouldNotifyConsumer = false;

            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;

            _queuedState = new DisconnectingState(this);
            _loginErrorMessage = errorMessage;
        }

        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Wipes secure storage and settings at once; the running session and its components are
        /// left as they are.
        /// </summary>
        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
        }

        /// <summary>
        /// With no login logic active the URL is stored for the next login attempt; otherwise the
        /// current login restarts with it.
        /// </summary>
        private void HandleOnEncodedMimeUrlInvoked(string url)
        {
            if (_loginLogic == null)
            {
                _mimeUrl = url;
            }
            else
            {
                _loginLogic.RestartFromControllerUrl(url);
            }
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info("Setting locale to " + locale + ".");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Restarts the driver's site connections and, while logged in, restarts the
        /// connecting-status timeout so the reconnect gets the full timeout.
        /// </summary>
        private void HandleOnReinitializeConnections()
        {
            Log.Info("Site connections will be reinitialized.");
            _tunDriverLogic.ReinitializeConnections();
            (_internalState as LoggedInState)?.ResetTimeout(_settingsManager.TimeoutSettings.ConnectingStatusTimeout);
            NotifyNewState(_internalState);
        }

        private void HandleOnConfirmVersionUpdateInvoked()
        {
            _versionUpdateLogic.ConfirmVersionUpdate();
        }

        /// <summary>
        /// Only sets a flag; the status is pushed on the next Process tick.
        /// </summary>
        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        /// <summary>
        /// The current state decides whether the change is allowed; on refusal nothing changes and
        /// no notification is sent.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Debug($"[UpdateInternalState: newLogicState '{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (!updateUi)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// Forces a notification for this one status update whatever the current flag is. It
        /// ignores any exception from the update and then restores the earlier flag.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            var shouldNotifyConsumer = _actionCenterProvider.ShouldNotifyConsumer;
            try
            {
                _actionCenterProvider.ShouldNotifyConsumer = true;
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
            }
            _actionCenterProvider.ShouldNotifyConsumer = shouldNotifyConsumer;
        }

        /// <summary>
        /// Clears the displayed name, then removes the client certificate stored for the current
        /// controller URL and the saved credentials.
        /// </summary>
        private void ClearLoginSettings()
        {
            UpdateDisplayName(string.Empty, string.Empty, string.Empty);

            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// Classifies the services as None, Partially or All connected. With 3 services of which 2
        /// are connected it returns Partially. With no services the count is 0, so it returns None
        /// rather than All.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            var sites = _sitesLogic.GetServices(_tunDriverLogic.TunSettings.Connected);
            var connectedSitesCount = sites.Count(service => service.Connected);

            if (connectedSitesCount == 0)
            {
                return ConnectedSitesStatus.None;
            }

            return connectedSitesCount == sites.Count
                ? ConnectedSitesStatus.All
                : ConnectedSitesStatus.Partially;
        }
        /// <summary>
        /// Sends the service list to the UI only when it differs from the last one, but always
        /// keeps the newest list for the next comparison.
        /// </summary>
        private void UpdateAvailableServices()
        {
            var services = _sitesLogic.GetServices(_tunDriverLogic.TunSettings.Connected);

            if (!VpnService.AreServicesEqual(services, _currentServices))
            {
                _actionCenterProvider.Services = services;
            }

            _currentServices = services;
        }

        /// <summary>
        /// Raised by the idle logic; it logs out with a localized message and keeps the stored
        /// credentials.
        /// </summary>
        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }
    }
}
