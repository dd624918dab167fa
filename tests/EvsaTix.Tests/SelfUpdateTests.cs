/*
 * Runs the bootloader's self mode inside an updater sandbox. It checks that the old service
 * process ends and the upgrade files reach the updater folder. It also checks that the service is
 * registered again through sc with its binary path and restart/5000 failure action, and that it is
 * RUNNING.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The bootloader (`self`, SelfUpdate) replaces the running updater service through sc.
    /// </summary>
    public class SelfUpdateTests
    {
        [Fact]
        public void StopsTheServiceCopiesItselfThenReinstallsAndStartsTheServiceWhichRemovesTheUpgrade()
        {
            using (var sandbox = new UpdaterSandbox())
            {
                // The service's process id is read before the update so that its exit can be
                // checked afterwards.
                var pid = sandbox.ServicePid;
                sandbox.Install("3.0.0");
                File.WriteAllText(sandbox.In("install/upgrade/new.txt"), "3.0.0");

                sandbox.Run("mono", $"\"{sandbox.Bootloader}\" self");

                Assert.True(UpdaterSandbox.HasExited(pid));
                Assert.Contains("4  RUNNING", sandbox.ScQuery());
                Assert.Equal("3.0.0", File.ReadAllText(sandbox.In("install/updater/new.txt")));
                var service = JObject.Parse(File.ReadAllText(sandbox.In("sc/services.json")))[UpdaterSandbox.ServiceName];
                Assert.Equal($"\"{sandbox.In("install/updater/EvsaTixUpdater.exe")}\" service", service.Value<string>("binPath"));
                Assert.Equal("restart/5000", service["failure"].Value<string>("actions"));
                // The started service, not the bootloader, removes the upgrade folder, so the test
                // waits for the folder to go.
                UpdaterSandbox.WaitFor(() => !Directory.Exists(sandbox.UpgradeFolder));
            }
        }
    }
}
