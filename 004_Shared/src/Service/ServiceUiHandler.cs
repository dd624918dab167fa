/*
 * Drives sign-in without a user by listening to the action center. When the first pending consumer
 * action is a login, it answers with the stored configuration if the login shows no errors.
 * Otherwise it records the errors, blocks on a timeout and then resubmits. A reload cancels that
 * wait early, and any non-idle connection status clears the errors and resets the timeout. Dispose
 * unhooks the events and wakes any pending wait so it stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceUiHandler: IServiceConfigHandler, IDisposable
    {
        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configurationManager;
        /// <summary>
        /// HandleLoginAction blocks its thread on this between retries, and Cancel wakes it by
        /// throwing OperationCanceledException.
        /// </summary>
        private readonly BlockingTimeout _timeout = new BlockingTimeout(16000);
        private List<string> _lastErrors;
        /// <summary>
        /// True from a reload until the next non-idle status or failed login. While it is set,
        /// GetLastErrors returns null and an idle status reads as waiting to apply the new config.
        /// </summary>
        private bool _newConfigReceived;
        /// <summary>
        /// Set by Dispose so that a login handler woken by the cancelled timeout returns instead of
        /// resubmitting.
        /// </summary>
        private bool _stopRunning;

        public ServiceUiHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager)
        {
            _actionCenter = actionCenter;
            _configurationManager = configurationManager;
            _actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            _actionCenter.OnConnectionStatus += ConnectionStatusUpdated;
        }

        public void Dispose()
        {
            _actionCenter.OnPendingConsumerActionsUpdated -= ConsumerActionsUpdated;
            _actionCenter.OnConnectionStatus -= ConnectionStatusUpdated;
            _stopRunning = true;
            _timeout.Cancel();
        }

        public void SetConfigRenewed()
        {
            Debug.Log.Info("New config received.");
            _newConfigReceived = true;
            // Cancel wakes a login handler blocked in Timeout, so it resubmits at once instead of
            // waiting out the full timeout.
            _timeout.Cancel();
        }

        public void Reload()
        {
            Debug.Log.Info("Reloading configuration.");
            _configurationManager.ReloadConfiguration();
            SetConfigRenewed();
        }

        public string GetConnectionStatus()
        {
            switch (_actionCenter.ConnectionStatus)
            {
                case ConnectionStatus.Idle:
                    // Idle is reported in two ways, depending on whether a config has arrived
                    // since the last reset.
                    return _newConfigReceived ? "Waiting to apply new config" : "Signing in";
                default:
                    return GetConnectionStatusString(_actionCenter.ConnectionStatus);
            }
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.Disconnected:
                    return "Connected to 0 gateways.";
                case ConnectionStatus.PartiallyConnected:
                    return "Connected to some gateways but not all.";
                default:
                    return status.ToString();
            }
        }

        public void RequestLogout()
        {
            // Logout is skipped while idle or already disconnecting; every other status logs out.
            switch (_actionCenter.ConnectionStatus)
            {
                case ConnectionStatus.Idle:
                case ConnectionStatus.Disconnecting:
                    break;
                default:
                    _actionCenter.Logout(null, false);
                    break;
            }
        }

        public List<string> GetLastErrors()
        {
            // After a new config, the stored errors belong to the previous attempt and are hidden.
            return _newConfigReceived ? null : _lastErrors;
        }

        private void ConsumerActionsUpdated()
        {
            var actions = _actionCenter.GetPendingConsumerActions();
            if (actions == null || actions.Count == 0) return;

            // Only the first pending action is examined, and only when it is a login.
            if (!(actions.First() is ILoginAction loginAction)) return;

            HandleLoginAction(loginAction);
        }

        private void ConnectionStatusUpdated(ConnectionStatus status)
        {
            // Any move out of Idle starts a fresh attempt: the stored errors and the new-config
            // flag are cleared, and the timeout is reset.
            if (status == ConnectionStatus.Idle) return;

            Debug.Log.Debug("Reset");
            _lastErrors = null;
            _newConfigReceived = false;
            _timeout.Reset();
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // A login that is already authenticating, or a disposed handler, needs no answer.
            if (loginAction.Authenticating || _stopRunning)
            {
                Debug.Log.Debug("Nothing to do");
                return;
            }

            var errorMessages = GetErrors(loginAction);
            var haveErrors = errorMessages != null && errorMessages.Count > 0;

            // With no errors, the stored configuration answers the login. An unsupported provider
            // thrown there becomes the single error and falls through to the retry path.
            try
            {
                if (!haveErrors)
                {
                    loginAction.ServiceResponse(_configurationManager);
                    return;
                }
            }
            catch (ProviderNotSupportedException e)
            {
                Debug.Log.Warn(e.Message);
                errorMessages = new List<string>() { e.Message };
            }
            _lastErrors = errorMessages;

            try
            {
                // The flag is cleared before blocking, so a SetConfigRenewed during the wait sets
                // it again and shows in the status.
                _newConfigReceived = false;
                _timeout.Timeout();
            }
            catch (OperationCanceledException)
            {
                Debug.Log.Debug("Timeout was cancelled");
                // A cancel from Dispose ends here; a cancel from a new config falls through and
                // resubmits.
                if (_stopRunning)
                {
                    return;
                }
            }

            loginAction.SubmitWithLinks(true, false);
        }

        private static List<string> GetErrors(ILoginAction loginAction)
        {
            // A trust-certificate action counts as one error without being asked for messages. For
            // any other action only messages passing HasError count, and a null list gives null,
            // meaning no errors.
            if (loginAction is TrustCertificateAction)
                return new List<string>() { "Missing trusted CA certificate" };
            return loginAction.GetErrorMessages()?.Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
        }
    }
}
