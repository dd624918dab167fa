/*
 * Runs a fresh UpdaterSandbox for each test and sends the updater service one or more installer
 * paths, each answered with true or false. The sandbox records what the UI was told in UiCalls and
 * each installer run in InstallerRuns. The arguments passed to the sandbox set how the UI answers
 * an installer error. An accepted request installs in the background, so the tests poll with
 * WaitFor before they check the records and the client version.
 */
using System.IO;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// A client asks the running updater service (UpdateService, Installer) on
    /// evsatix.updater.service to install a downloaded installer.
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void InstallsASignedInstallerWithTheUiShownThenTheBootloaderRestartsTheService()
        {
            using (var sandbox = new UpdaterSandbox())
            {
                // The pid is kept so that a restart shows up as a different one.
                var pid = sandbox.ServicePid;

                Assert.Equal(new[] {true}, sandbox.Update(sandbox.TrustedInstaller));

                // Success means a new service process is running and the upgrade folder is gone.
                UpdaterSandbox.WaitFor(() => sandbox.ServicePid != pid && !Directory.Exists(sandbox.UpgradeFolder));
                Assert.Equal("2.0.0", sandbox.ClientVersion);
                Assert.Equal(new[] {"show", "exit"}, sandbox.UiCalls);
                // The install is at index 1 because InstallerRuns already holds one entry before
                // any request, as the refusal test's single entry shows.
                Assert.EndsWith("/S /X -> installed 2.0.0", sandbox.InstallerRuns[1]);
            }
        }

        [Fact]
        public void RefusesUnsignedWronglySignedTamperedMissingAndRelativeInstallers()
        {
            using (var sandbox = new UpdaterSandbox())
            {
                var tampered = sandbox.In("tampered.exe");
                var bytes = File.ReadAllBytes(sandbox.TrustedInstaller);
                // Flipping one bit in the middle leaves the signature in place but no longer
                // matching the content.
                bytes[bytes.Length / 2] ^= 1;
                File.WriteAllBytes(tampered, bytes);

                // Five requests go in one call: unsigned, signed by an untrusted signer, tampered,
                // missing, and a relative path. Each is answered on its own.
                var answers = sandbox.Update(sandbox.Unsigned, sandbox.Sign("untrusted"), tampered, sandbox.In("missing.exe"), "trusted.exe");

                Assert.Equal(new[] {false, false, false, false, false}, answers);
                Assert.Empty(sandbox.UiCalls);
                Assert.Single(sandbox.InstallerRuns);
            }
        }

        [Fact]
        public void RunsAFailedInstallerAgainWhenTheUiAnswersRetry()
        {
            using (var sandbox = new UpdaterSandbox("retry", 1))
            {
                Assert.Equal(new[] {true}, sandbox.Update(sandbox.TrustedInstaller));

                // With retry the UI sees show, the error, show again, then exit. The wait needs
                // all four calls and the new version.
                UpdaterSandbox.WaitFor(() => sandbox.UiCalls.Length == 4 && sandbox.ClientVersion == "2.0.0");
                Assert.Equal(new[] {"show", "error_with_input retry", "show", "exit"}, sandbox.UiCalls);
                Assert.EndsWith("-> failed", sandbox.InstallerRuns[1]);
                Assert.EndsWith("-> installed 2.0.0", sandbox.InstallerRuns[2]);
            }
        }

        [Fact]
        public void GivesUpWhenTheUiAnswersCancelAndKeepsTheService()
        {
            using (var sandbox = new UpdaterSandbox("cancel", 5))
            {
                var pid = sandbox.ServicePid;

                Assert.Equal(new[] {true}, sandbox.Update(sandbox.TrustedInstaller));

                UpdaterSandbox.WaitFor(() => sandbox.UiCalls.Length == 3);
                Assert.Equal(new[] {"show", "error_with_input cancel", "exit"}, sandbox.UiCalls);
                // After cancel the old version stays, and the service that was running before is
                // still running.
                Assert.Equal("1.0.0", sandbox.ClientVersion);
                Assert.Equal(pid, sandbox.ServicePid);
                Assert.False(UpdaterSandbox.HasExited(pid));
            }
        }
    }
}
