/*
 * A system service that hosts the updater pipe server and cleans up at start. The constructor
 * creates the single Installer, shares it with the pipe server and reads the upgrade folder from
 * the registry once. StartService queues two background tasks, then starts the pipe server without
 * waiting for them. One task empties the installer temp folder; the other removes the upgrade
 * folder only when the registry marks an upgrade. Dispose cancels the shared token, which stops
 * the folder-removal retries.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Shared.Service.Interfaces;
using Shared.Utility;
using Windows.Shared;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using System.Threading.Tasks;
using Shared.Debug;

namespace Windows.Updater.Service
{
    public class UpdateService : ISystemService
    {
        /// <summary>
        /// With the &lt;= test, tryNum runs 0, 1, 2, 3, so the folder is attempted up to four
        /// times, 1000 ms apart.
        /// </summary>
        private const int MaxTriesRemoveUpgradeFolder = 3;
        private const int RemoveUpgradeFolderWaitTime = 1000;
        /// <summary>
        /// Cancelled by Dispose; this skips tasks that have not started and ends the removal loop
        /// between attempts.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly UpdaterPipeServer _updaterPipeServer;
        private readonly Installer _installer;
        private readonly string _upgradeDir;

        public UpdateService()
        {
            this._installer = new Installer();
            this._updaterPipeServer = new UpdaterPipeServer(_installer, "evsatix.updater.service",
                "evsatix.updater.service");
            // Read only once here, so later registry changes do not affect the removal task.
            this._upgradeDir = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradeLocationQuery);
        }

        public void Dispose()
        {
            _updaterPipeServer.Dispose();
            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Both cleanups run as tasks, so they can still be running after the pipe server starts
        /// accepting connections.
        /// </summary>
        public void StartService(bool blocking = false)
        {
            RemoveTasks(_cancellationTokenSource.Token);
            _updaterPipeServer.Start();
        }

        public void Stopping()
        {
            _updaterPipeServer.Dispose();
            _installer.Dispose();
        }

        private void RemoveTasks(CancellationToken cancellationToken)
        {
            TaskFactory factory = new TaskFactory();

            factory.StartNew(() =>
            {
                try
                {
                    Filesystem.RemoveFilesInFolder(ProgramPaths.TempEvsaTixPath);
                }
                catch (Exception)
                {
                    Log.Warn("Failed to clean installer temp folder.");
                }
            }, cancellationToken);


            Log.Debug("Check for upgrade leftovers to remove");
            factory.StartNew(() =>
            {
                const string upgradeValue = "1";
                // Any value other than "1", including a missing one, skips the removal.
                if (RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery) != upgradeValue)
                {
                    return;
                }

                Log.Debug("Service has been upgraded, remove leftover files");
                int tryNum = 0;

                while (tryNum <= MaxTriesRemoveUpgradeFolder && !cancellationToken.IsCancellationRequested)
                {
                    if (Filesystem.RemoveFolder(_upgradeDir))
                    {
                        Log.Info("Upgrade files successfully removed");
                        // Resetting the flag to "0" makes later starts skip the removal; on
                        // failure it stays "1", so the next start tries again.
                        RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, "0");
                        return;
                    }

                    // Waiting on the token's wait handle returns early on cancellation, so Dispose
                    // does not have to wait out the full second.
                    tryNum++;
                    // Add some waiting time between attempts
                    cancellationToken.WaitHandle.WaitOne(RemoveUpgradeFolderWaitTime);
                }

                Log.Warn("Upgrade folder could not be fully removed");
            }, cancellationToken);
        }
    }
}
