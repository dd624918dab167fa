using System;
using Shared.Client;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;

namespace Torlavio.Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Update policy of the headless service: with no user to ask, the installer the Controller
    /// points to is downloaded and handed to the updater service at once. Each URL is handled
    /// once per run, unless its download or hand-over fails.
    /// </summary>
    public class WindowsHeadlessVersionUpdateLogic : IVersionUpdateLogic
    {
        private readonly FileDownloader _fileDownloader = new FileDownloader(ProgramPaths.TempEvsaTixPath);
        private string _url;
        private string _installerPath;

        public WindowsHeadlessVersionUpdateLogic()
        {
            _fileDownloader.OnDownloadCompleted += HandleDownloadCompleted;
            _fileDownloader.OnDownloadErrored += exception => _url = null;
        }

        public bool TriggerVersionUpdate(string url)
        {
            if (url == _url)
            {
                return true;
            }

            _url = url;
            _fileDownloader.Download(url);
            return true;
        }

        /// <summary>
        /// True while a downloaded installer has not been accepted by the updater.
        /// </summary>
        public bool HasPendingVersionUpdate()
        {
            return _installerPath != null;
        }

        public void ConfirmVersionUpdate()
        {
            StartUpdating();
        }

        /// <summary>
        /// Asks the updater service to install the downloaded installer; false when there is none,
        /// the updater cannot be reached or it refuses.
        /// </summary>
        public bool StartUpdating()
        {
            var installerPath = _installerPath;
            if (installerPath == null)
            {
                return false;
            }

            try
            {
                if (!RequestUpdate(installerPath, TimeoutSettings.DefaultTimeouts.ConnectionTimeout))
                {
                    Log.Warn($"The updater refused the installer '{installerPath}'");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Could not hand the installer to the updater: {e.GetBaseException().Message}");
                return false;
            }

            Log.Info($"The updater accepted the installer '{installerPath}'");
            _installerPath = null;
            return true;
        }

        /// <summary>
        /// Sends update{path} to the updater service; whether it accepted the installer. Throws
        /// when the updater cannot be reached.
        /// </summary>
        internal static bool RequestUpdate(string installerPath, int connectionTimeout)
        {
            var communication = new PipeClientFactory(ServiceConstants.UpdateServicePipeName, connectionTimeout).Create();
            using (var worker = new JsonRpcWorker(new NullJsonRpcService(), communication, "updaterClient"))
            {
                worker.Start();
                return worker.RequestWithObject<bool>("update", new {path = installerPath});
            }
        }

        public void CheckPostUpgrade()
        {
        }

        private void HandleDownloadCompleted(string filePath)
        {
            _installerPath = filePath;
            if (!StartUpdating())
            {
                _url = null;
            }
        }
    }
}
