/*
 * Base flow for client self-update, driven by download events and user actions.
 * TriggerVersionUpdate starts a FileDownloader. A completed download is checked by
 * VerifyInstaller, marked pending in both the action center and settings, and shown to the user as
 * an Informed action. Confirming replaces it with a Confirmed action that calls the subclass's
 * StartUpdating after a 5-second countdown or at once on user input. Cancelling the countdown
 * returns to Informed. After an upgrade, CheckPostUpgrade shows a Succeeded action while the
 * settings flag asks for it. _action holds the single current action, and each step removes the
 * previous one before storing its own.
 */
using System;
using System.IO;
using JetBrains.Annotations;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Timer = System.Timers.Timer;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public abstract class VersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly IActionCenterProvider _actionCenter;
        [UsedImplicitly] protected readonly ISettingsManager SettingsManager;
        [UsedImplicitly] protected readonly string InstallerDownloadTempPath;

        // URL used to download lastest version
        private string _downloadUrl;
        /// <summary>
        /// The constructor subscribes to this downloader's events, so every download it finishes
        /// goes through the handlers below.
        /// </summary>
        private readonly FileDownloader _fileDownloader;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the countdown's
        /// RemoveRequest and StartUpdating run off the caller's thread.
        /// </summary>
        private Timer _countDownInstallTimer;
        private NewClientUpdateAction _action;

        public abstract bool StartUpdating();

        /// <summary>
        /// Uses a new FileDownloader on the same temporary path. The other constructor lets a
        /// caller supply its own downloader.
        /// </summary>
        protected VersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter, string installerDownloadTempPath) : this(
            settingsManager, actionCenter, installerDownloadTempPath, new FileDownloader(installerDownloadTempPath))
        {
        }

        protected VersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter, string installerDownloadTempPath, FileDownloader fileDownloader)
        {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _actionCenter = actionCenter;
            _fileDownloader = fileDownloader;

            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadErrored;
        }

        /// <summary>
        /// Always returns true, even when the downloader is busy and ignores this URL. _downloadUrl
        /// is set after Download returns and is used only in the error log.
        /// </summary>
        public bool TriggerVersionUpdate(string url)
        {
            OnTriggerUpdate(url);
            _fileDownloader.Download(url);
            _downloadUrl = url;
            return true;
        }

        /// <summary>
        /// Removes the previous action with the silent flag set before a new one replaces it in
        /// _action.
        /// </summary>
        private void RemoveOldActionIfExists()
        {
            if (_action == null) return;
            RemoveRequest(_action, true);
        }

        private void HandleOnDownloadCompleted(string filePath)
        {
            // A download that fails verification is deleted and stops here. No pending flag is set
            // and the user is not prompted.
            if (!VerifyInstaller(filePath))
            {
                Log.Warn($"Installer was downloaded but not verified");
                File.Delete(filePath);
                return;
            }

            OnDownloadComplete(filePath);

            _actionCenter.HasPendingVersionUpdate = true;
            SettingsManager.HasPendingVersionUpdate = true;

            // Both pending flags are already set. Only the prompt is skipped, so a Succeeded
            // message shown by CheckPostUpgrade stays visible.
            if (_action != null && _action.UpdateState == NewClientUpdateState.Succeeded)
            {
                // skip information, if the message is about updated client provided
                return;
            }

            var action = new NewClientUpdateAction()
            {
                UpdateState = NewClientUpdateState.Informed
            };
            RemoveOldActionIfExists();
            _action = action;

            action.OnCancel += () =>
            {
                RemoveRequest(action);
            };

            // Accepting the Informed prompt moves to the Confirmed countdown.
            action.OnUserInput += ConfirmVersionUpdate;
            RequestNewInput(action);
        }

        protected virtual bool OnTriggerUpdate(string url)
        {
            return true;
        }

        [UsedImplicitly]
        protected virtual void OnDownloadComplete(string filePath)
        {
        }

        [UsedImplicitly]
        protected virtual bool VerifyInstaller(string filePath)
        {
            return true;
        }

        private void HandleOnDownloadErrored(Exception exception)
        {
            Log.Error($"Client update download error: ${_downloadUrl} , ${exception}");
        }

        /// <summary>
        /// _action is not reset here, so a later RemoveOldActionIfExists removes the same action
        /// again, this time silently.
        /// </summary>
        private void ClearAction()
        {
            if (_action != null)
            {
                RemoveRequest(_action);
            }
            _countDownInstallTimer?.Stop();
        }

        private void InformVersionUpdate(ErrorMessage errorMessage = null)
        {
            ClearAction();
            var action = new NewClientUpdateAction()
            {
                UpdateState = NewClientUpdateState.Informed,
                ErrorMessage = errorMessage
            };
            RemoveOldActionIfExists();
            _action = action;

            action.OnCancel += () =>
            {
                RemoveRequest(action);
            };

            action.OnUserInput += ConfirmVersionUpdate;
            RequestNewInput(action);
        }

        public void ConfirmVersionUpdate()
        {
            ClearAction();
            var action = new NewClientUpdateAction()
            {
                UpdateState = NewClientUpdateState.Confirmed
            };

            RemoveOldActionIfExists();
            _action = action;

            RequestNewInput(action);
            // AutoReset false makes the timer fire once, 5000 ms after Enabled starts it.
            _countDownInstallTimer = new Timer()
            {
                Interval = 5000
            };
            _countDownInstallTimer.Elapsed += (s, e) =>
            {
                RemoveRequest(action);
                StartUpdating();
            };
            _countDownInstallTimer.AutoReset = false;
            _countDownInstallTimer.Enabled = true;

            // Cancelling during the countdown stops the timer and shows the Informed prompt again
            // with no error message.
            action.OnCancel += () =>
            {
                _countDownInstallTimer?.Stop();
                InformVersionUpdate();
            };

            action.OnUserInput += () =>
            {
                RemoveRequest(action);
                // Stopping the timer keeps the countdown from calling StartUpdating a second time.
                _countDownInstallTimer?.Stop();
                // directly start update -> no countdownTimer
                StartUpdating();
            };
        }

        /// <summary>
        /// Reads the settings flag, not the action center flag, which CheckPostUpgrade can clear.
        /// </summary>
        public bool HasPendingVersionUpdate()
        {
            return SettingsManager.HasPendingVersionUpdate;
        }

        /// <summary>
        /// Runs only while settings ask for the success message. It clears the action center's
        /// pending flag but not the settings flag. The message stays until user input resets
        /// ShowUpdateSuccess.
        /// </summary>
        public void CheckPostUpgrade()
        {
            if (!SettingsManager.ShowUpdateSuccess)
                return;

            _actionCenter.HasPendingVersionUpdate = false;

            var action = new NewClientUpdateAction()
            {
                UpdateState = NewClientUpdateState.Succeeded
            };
            RemoveOldActionIfExists();
            _action = action;

            action.OnUserInput += () =>
            {
                SettingsManager.ShowUpdateSuccess = false;
                RemoveRequest(action);
            };

            RequestNewInput(action);
        }

        private void RequestNewInput(IAction action)
        {
            _actionCenter.RequestNewInput(action);
        }

        private void RemoveRequest(IAction action, bool silent = false)
        {
            _actionCenter.RemoveRequest(action, silent);
        }

        /// <summary>
        /// Lets subclasses go back to the Informed prompt with an error attached. Any Confirmed
        /// action and its countdown are cleared first.
        /// </summary>
        protected void ShowError(ErrorMessage errorMessage)
        {
            InformVersionUpdate(errorMessage);
        }
    }
}
