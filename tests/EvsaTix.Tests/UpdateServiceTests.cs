/*
 * Runs the installed updater service in a sandbox. The test checks that a restart deletes a
 * leftover staged installer but keeps the upgrade folder.
 */
using System.IO;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The updater service (UpdateService) cleans up when it starts.
    /// </summary>
    public class UpdateServiceTests
    {
        [Fact]
        public void StartRemovesStagedInstallersButKeepsAnUpgradeFolderNotMarkedAsDone()
        {
            using (var sandbox = new UpdaterSandbox())
            {
                var pid = sandbox.ServicePid;
                sandbox.Sc("stop");
                // The old process must be gone before the installer is staged, so only the
                // restarted service can remove it.
                UpdaterSandbox.WaitFor(() => UpdaterSandbox.HasExited(pid));
                var staged = Path.Combine(Directory.CreateDirectory(sandbox.In("tmp/EvsaTix")).FullName, "left installer.exe");
                File.WriteAllText(staged, "");
                sandbox.Install("1.0.0");

                sandbox.Sc("start");

                UpdaterSandbox.WaitFor(() => !File.Exists(staged));
                // Update on the deleted installer is expected to report a single false.
                Assert.Equal(new[] {false}, sandbox.Update(staged));
                Assert.True(Directory.Exists(sandbox.UpgradeFolder));
            }
        }
    }
}
