using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Windows.Shared.Resources;

namespace Torlavio.Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Update policy of the per-user client: the installer the Controller points to is downloaded
    /// and offered to the user; once confirmed it is handed to the updater service, which checks
    /// its signature and installs it. The installer is not run by the client itself.
    /// </summary>
    public class WindowsVersionUpdateLogic : VersionUpdateLogic
    {
        private string _installerPath;

        public WindowsVersionUpdateLogic(ISettingsManager settingsManager, IActionCenterProvider actionCenter)
            : base(settingsManager, actionCenter, ProgramPaths.TempEvsaTixPath)
        {
        }

        /// <summary>
        /// Sends update{path} to the updater service. On success the next start shows that the
        /// update succeeded; on failure the offer comes back with the error.
        /// </summary>
        public override bool StartUpdating()
        {
            var installerPath = _installerPath;
            if (installerPath == null)
            {
                return false;
            }

            bool accepted;
            try
            {
                accepted = WindowsHeadlessVersionUpdateLogic.RequestUpdate(Path.GetFullPath(installerPath), SettingsManager.TimeoutSettings.ConnectionTimeout);
            }
            catch (Exception e)
            {
                Log.Error($"Could not hand the installer to the updater: {e.GetBaseException().Message}");
                ShowError(new ErrorMessage(DisplayMessages.ClientUpdateServiceError));
                return false;
            }

            if (!accepted)
            {
                Log.Warn($"The updater refused the installer '{installerPath}'");
                ShowError(new ErrorMessage(DisplayMessages.ClientUpdateStartError));
                return false;
            }

            Log.Info($"The updater accepted the installer '{installerPath}'");
            SettingsManager.ShowUpdateSuccess = true;
            SettingsManager.HasPendingVersionUpdate = false;
            return true;
        }

        protected override void OnDownloadComplete(string filePath)
        {
            _installerPath = filePath;
        }
    }
}
