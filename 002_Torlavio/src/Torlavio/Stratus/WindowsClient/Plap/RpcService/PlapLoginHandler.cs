/*
 * Drives the service's login from the pending consumer actions of an ActionCenter and turns its
 * state into status answers. The constructor subscribes to OnPendingConsumerActionsUpdated; on
 * each update the first pending login action is cached and classified, being recorded as an error,
 * kept as an onboarding prompt, left waiting for credentials, or answered at once. Login stores
 * credentials and SetConfigRenewed answers the cached action, while Onboard submits a PIN. The
 * flags _loginOnGoing and _onboarding and the field _lastError, reset together by CleanState,
 * decide what GetPlapLoginContract reports. Dispose unsubscribes and stops further handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Contracts;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Torlavio.Stratus.WindowsClient.Utility;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;

namespace Torlavio.Stratus.WindowsClient.Plap.RpcService
{
    public class PlapLoginHandler : IServiceConfigHandler, IDisposable
    {
        /// <summary>
        /// Kind of the last recorded error; GetLoginContract maps Generic to LoginState.Error and
        /// Onboarding to LoginState.ErrorOnboarding.
        /// </summary>
        private enum ErrorCode
        {
            Success,
            Generic,
            Onboarding
        }

        /// <summary>
        /// Result of Initialize and IsInitialized; the RPC layer sends its name as a string.
        /// </summary>
        public enum InitializeStatusCode
        {
            Initializing,
            Initialized,
            AlreadyLoggedIn,
            OtherUserLoggedIn
        }

        /// <summary>
        /// Its names are the Status strings of LoginContract.
        /// </summary>
        public enum LoginState
        {
            Stopped,
            Waiting,
            Success,
            OnboardingRequired,
            Error,
            ErrorOnboarding
        }

        /// <summary>
        /// Only one error is kept; a newer one replaces it and CleanState clears it.
        /// </summary>
        private ServiceError<ErrorCode> _lastError;
        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configurationManager;
        /// <summary>
        /// Set by Dispose, which also leaves the action center's event; HandleLoginAction stops
        /// reacting to new actions once it is true.
        /// </summary>
        private bool _stopRunning;
        /// <summary>
        /// True from the moment a response or PIN is submitted until an error is recorded, a logout
        /// is requested or CleanState runs; it turns a non-connected, error-free status into
        /// Waiting instead of Stopped.
        /// </summary>
        private bool _loginOnGoing;
        /// <summary>
        /// Set once a PIN is submitted so the onboarding prompt is no longer reported; CleanState
        /// clears it.
        /// </summary>
        private bool _onboarding;

        /// <summary>
        /// Empty list when no error is recorded.
        /// </summary>
        public List<string> LastErrors => _lastError?.ErrorMessage?.ToArray() ?? new List<string>();
        /// <summary>
        /// Computed on every read from the current connection status.
        /// </summary>
        public string PlapStatus { get { return GetConnectionStatusString(_actionCenter.ConnectionStatus); } }

        /// <summary>
        /// Last login action seen from the action center; Login and SetConfigRenewed answer it, and
        /// it is dropped when it leaves the pending list or Initialize logs out.
        /// </summary>
        private ILoginAction _loginAction;
        /// <summary>
        /// Unlike the flags, CleanState does not clear this; only Initialize resets it to null.
        /// </summary>
        private OnBoardingOtpAction _onboardingAction;

        public PlapLoginHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager)
        {
            _actionCenter = actionCenter;
            _configurationManager = configurationManager;
            _actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
        }

        public void Dispose()
        {
            _stopRunning = true;
            _actionCenter.OnPendingConsumerActionsUpdated -= ConsumerActionsUpdated;
        }

        public void SetConfigRenewed()
        {
            SetConfigRenewed(false);
        }

        private void CleanState()
        {
            _actionCenter.CleanState();
            _lastError = null;
            _onboarding = false;
            _loginOnGoing = false;
        }

        public void SetConfigRenewed(bool gotoController)
        {
            // Errors and flags are reset before answering, so a retried login starts without the
            // previous error.
            CleanState();
            // Falls back to the first pending action when none is cached.
            var loginAction = _loginAction ?? GetLoginAction();

            if (loginAction == null)
            {
                // With no action to answer, a logged-in service is logged out; otherwise the
                // handler waits for the next update event.
                if (_actionCenter.ConnectionStatus.IsLoggedIn())
                {
                    Log.Debug("No action exists and service is connected, logout!");
                    RequestLogout();
                    return;
                }

                Log.Warn("No action exists, wait for service to respond with new");
                return;
            }

            // Marked in progress before responding, so status polls report Waiting until an error
            // or a full connection.
            _loginOnGoing= true;
            RespondToAction(loginAction, gotoController);
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            // Reload answers through SubmitWithLinks instead of from the stored configuration.
            SetConfigRenewed(true);
        }

        private bool CanTakeCredentials(ILoginAction loginAction)
        {
            // An action can take credentials only when it exists, is not already authenticating
            // and implements IAuthenticationsAction.
            return loginAction != null && !loginAction.Authenticating &&
                   loginAction is IAuthenticationsAction;
        }

        public InitializeStatusCode Initialize(string username, string domain, string loggedInPlapUser, bool userActiveSession)
        {
            
            // A matching logged-in user is checked before any active session, so that user gets
            // AlreadyLoggedIn rather than OtherUserLoggedIn.
            if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser))
            {
                Log.Debug("Requested user is already logged in.");
                return InitializeStatusCode.AlreadyLoggedIn;
            }

            if (userActiveSession)
            {
                Log.Debug("There is another user logged in already.");
                return InitializeStatusCode.OtherUserLoggedIn;
            }

            // From here the handler is reset: the onboarding prompt and all flags are cleared.
            _onboardingAction = null;
            CleanState();

            // A cached action ready for credentials lets request_login proceed at once.
            if (CanTakeCredentials(_loginAction))
            {
                Log.Debug("LoginAction is in good state.");
                return InitializeStatusCode.Initialized;
            }
            _configurationManager.RemoveCredentials();

            //Logging out lets wait for a login action
            if (RequestLogout())
            {
                //Assumption here that everything goes well and its connected with the right user.
                Log.Debug("Service is connected but not from the requested user.");
                // The cached action is dropped so CanTakeCredentials stays false until the update
                // event brings a fresh one.
                _loginAction = null;
            }
            else
            {
                Log.Debug("Reload service to get a login action");
                // Already disconnected, so a reload is used to get the service to offer an action.
                Reload();
            }

            return InitializeStatusCode.Initializing;
        }

        public InitializeStatusCode IsInitialized()
        {
            // Stricter than Initialize: it also requires the service to be disconnected, so a
            // usable cached action while still connected reports Initializing.
            return _actionCenter.ConnectionStatus.IsDisconnected() && CanTakeCredentials(_loginAction) ? InitializeStatusCode.Initialized : InitializeStatusCode.Initializing;
        }

        private bool CheckUserAlreadyLoggedIn(string username, string domain, string loggedInPlapUser)
        {
            // The requested user is put into the same string form as loggedInPlapUser and compared
            // ignoring case; a null loggedInPlapUser never matches a non-null string.
            var userString = Windows.Shared.UserSessionInfo.WindowsUser.CreateUserString(username, domain);

            if (_actionCenter.ConnectionStatus.IsLoggedIn() &&
                string.Equals(userString, loggedInPlapUser, StringComparison.CurrentCultureIgnoreCase))
            {
                Log.Debug($"Service is already logged in for user '{userString}', no need to reinitialize");
                return true;
            }

            return false;
        }

        public bool Login(Credentials credentials)
        {
            Log.Debug($"Doing login with '{credentials}'");

            // Without an action ready for credentials nothing is stored and false is returned.
            if (!CanTakeCredentials(_loginAction))
            {
                Log.Warn("Can't login, no action exists");
                return false;
            }

            Log.Info($"Request to login for user '{credentials.Username}'");
            // Credentials are stored first because SetConfigRenewed answers the action through
            // PlapResponse, which is given this configuration manager.
            _configurationManager.StoreCredentials(credentials);

            //Assumption here is that the user have signed into the same user as specified in Initalize as stated in API.
            SetConfigRenewed();

            // True means the login was started, not that it succeeded; GetPlapLoginContract
            // reports the outcome.
            return true;
        }

        public bool RequestLogout()
        {
            // False here tells Initialize to reload instead.
            if (_actionCenter.ConnectionStatus.IsDisconnected())
            {
                return false;
            }

            Log.Debug("Logging out PLAP service");
            // Clearing the flag makes status polls report Stopped rather than Waiting once the
            // service is down, unless an error is recorded.
            _loginOnGoing = false;
            _actionCenter.Logout(null, true);
            return true;
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                // Two statuses get a sentence; any other is sent as its enum name, e.g. Connected
                // gives "Connected".
                case ConnectionStatus.PartiallyConnected:
                    return "Connected to some gateways but not all.";
                case ConnectionStatus.Disconnecting:
                    return "Connected to 0 gateways.";
                default:
                    return status.ToString();
            }
        }

        public LoginContract GetPlapLoginContract()
        {
            LoginContract loginContract;
            // The onboarding prompt is reported only for a non-push onboarding action with no PIN
            // submitted since the last CleanState; otherwise the normal status is built.
            if (_onboardingAction != null && !_onboardingAction.Push && !_onboarding)
            {
                loginContract = GetOnboardingLoginContract();
            }
            else
            {
                loginContract = GetLoginContract();
            }

            Log.Debug($"Current login status '{loginContract.Status}'");
            // A non-null error always ends in exactly one period: "Bad PIN." and "Bad PIN" both
            // become "Bad PIN."; with no error it is empty.
            loginContract.Error = (_lastError?.ErrorMessage != null ? _lastError.ErrorMessage.TrimEnd('.') + "." : "");
            return loginContract;
        }

        private LoginContract GetOnboardingLoginContract()
        {
            Log.Debug("OnboardingAction found");
            var contract = new LoginContract
            {
                Status = LoginState.OnboardingRequired.ToString(),
                OnboardingSecret = _onboardingAction.Secret,
                OnboardingMessage = _onboardingAction.Message
            };

            // The image is produced only when the action carries a barcode.
            if (!string.IsNullOrEmpty(_onboardingAction.Barcode))
            {
                contract.OnboardingImage = Graphics.ConvertToBitmap(_onboardingAction.Barcode);
            }
            return contract;
        }

        private LoginContract GetLoginContract()
        {
            LoginState state = LoginState.Success;
            string message = "";
            // Checks run in priority order: a full connection wins over any recorded error, an
            // error over an ongoing login, and with none of these the state is Stopped;
            // PartiallyConnected is not Connected and falls through.
            if (_actionCenter.ConnectionStatus == ConnectionStatus.Connected)
            {
                Log.Debug("Service is connected");
                state = LoginState.Success;
            }
            else if (_lastError != null)
            {
                switch (_lastError.ErrorType)
                {
                    case ErrorCode.Generic:
                        Log.Debug($"There are errors '{_lastError.ErrorMessage}'");
                        state = LoginState.Error;
                        break;
                    case ErrorCode.Onboarding:
                        Log.Info($"PLAP tried logging in using unsupported on-boarding '{_lastError.ErrorMessage}'");
                        state = LoginState.ErrorOnboarding;
                        break;
                }
            }
            else if (_loginOnGoing)
            {
                Log.Debug("Waiting for service to handle request!");
                state = LoginState.Waiting;
                // A push onboarding shows the action's message, or the default push text when it
                // has none.
                if (_onboardingAction != null && _onboardingAction.WaitingPush)
                {
                    Log.Debug("Waiting for push onboarding");
                    message = (_onboardingAction.Message ?? DisplayMessages.DefaultOnBoardingOtpPushMessage);
                }
                else
                {
                    // Otherwise the text depends on whether the service already counts as logged
                    // in.
                    message = (_actionCenter.ConnectionStatus.IsLoggedIn() ? "Connecting to EvsaTix SDP" : "Signing into EvsaTix SDP");
                }
            }
            else
            {
                Log.Debug("Service stopped unexpectedly");
                state = LoginState.Stopped;
            }
            
            return new LoginContract
            {
                Status = state.ToString(),
                WaitingMessage = message
            };
        }

        public bool Onboard(string pin)
        {
            // Without an onboarding prompt the PIN is refused.
            if (_onboardingAction == null)
            {
                return false;
            }

            Log.Debug("Submit onboarding pin");
            // CleanState runs first because it clears the flags set next.
            CleanState();
            _onboarding = true;
            _loginOnGoing = true;
            _onboardingAction.Otp = pin;
            _onboardingAction.Submit();
            return true;
        }

        /// <summary>
        /// Collects the login action from the action center.
        /// </summary>
        private void ConsumerActionsUpdated()
        {
            // Runs on every update; only the first pending action is looked at.
            var loginAction = GetLoginAction();
            if (loginAction == null)
            {
                // A prompt the logic has taken back is forgotten, so it is never answered again.
                if (!_actionCenter.GetPendingConsumerActions().Contains(_loginAction)) _loginAction = null;
                return;
            }

            Log.Debug($"Stored a loginaction '{loginAction.GetType()}' for PLAP service");
            // The cache is replaced before handling, so an action left waiting for credentials is
            // the one Login later answers.
            _loginAction = loginAction;
            HandleLoginAction(loginAction);
        }

        private ILoginAction GetLoginAction()
        {
            var actions = _actionCenter.GetPendingConsumerActions();

            if (actions == null || actions.Count == 0)
                return null;

            // Null when the first pending action is not a login action; later actions are never
            // examined.
            return actions.First() as ILoginAction;
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // An action already authenticating is left alone, and after Dispose nothing is
            // handled.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Trace("Service is authenticating or should be disposed");
                return;
            }

            // Errors come first: the action is not answered and the ongoing login ends, so the
            // status becomes Error.
            var errors = GetErrors(loginAction);
            if (errors != null && errors.Count > 0)
            {
                Log.Trace("Login action contained errors");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, string.Join(" ", errors));
                _loginOnGoing = false;
                return;
            }

            var onboardingAction = loginAction as OnBoardingOtpAction;
            if (onboardingAction != null)
            {
                Log.Debug("Got onboarding action");
                // Kept for GetPlapLoginContract to report and for Onboard to answer; nothing is
                // submitted here.
                _onboardingAction = onboardingAction;
                return;
            }

            // An action asking for credentials waits for Login to supply them.
            if (CanTakeCredentials(loginAction))
            {
                Log.Debug("Got authentication action");
                return;
            }

            // Any other action is answered at once.
            RespondToAction(loginAction);
        }

        private void RespondToAction(ILoginAction loginAction, bool gotoController = false)
        {
            Log.Debug($"Responding to action with gotoController '{gotoController}'");
            try
            {
                if (gotoController)
                {
                    loginAction.SubmitWithLinks(true, false);
                }
                else
                {
                    loginAction.PlapResponse(_configurationManager);
                }
            }
            catch (OnboardingProviderNotSupportedException)
            {
                // Unsupported onboarding and unsupported providers are recorded as errors, end the
                // login and cancel the action; any other exception propagates to the caller.
                Log.Warn("On-boarding with two-factor authentication not supported in PLAP.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
                _loginOnGoing = false;
                loginAction.Cancel();
            }
            catch (ProviderNotSupportedException)
            {
                Log.Warn("Unsupported provider selected.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
                _loginOnGoing = false;
                loginAction.Cancel();
            }
        }

        private static List<string> GetErrors(ILoginAction loginAction)
        {
            // A certificate trust prompt always becomes this one error, so it is never answered.
            if (loginAction is TrustCertificateAction)
            {
                // We have no way of installing a certificate without an GUI.
                return new List<string> { "Missing root certificate" };
            }
            var errorMessages = loginAction.GetErrorMessages();
            // Only messages passing HasError are kept; null error messages give null, which
            // HandleLoginAction treats like an empty list.
            return errorMessages?.Where(ErrorMessage.HasError)
                                .Select(error => error.Message)
                                .ToList();
        }

    }
}
