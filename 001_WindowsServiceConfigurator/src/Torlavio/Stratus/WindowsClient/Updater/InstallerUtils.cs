/*
 * Runs an installer executable with no window, waits for it to finish and reports whether it ran.
 * The exit code comes back separately, and VerifyExitCode treats only 0 as success.
 */
using System;
using System.Diagnostics;
using Shared.Debug;

namespace Torlavio.Stratus.WindowsClient.Updater
{
    public static class InstallerUtils
    {
        public static bool RunInstaller(string installerPath, out int exitCode, string arguments = "/S /X")
        {
            // Stays -1 unless the process actually exits, so a false return never carries a real
            // exit code.
            exitCode = -1;
            Log.Debug("Running installer in path " + installerPath + " with arguments " + arguments);
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(installerPath)
                {
                    Arguments = arguments,
                    CreateNoWindow = true,
                    // Output is not redirected: nothing reads it, and an unread pipe would block
                    // an installer that writes more than the pipe holds.
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            try
            {
                Log.Debug("Start installer process");
                if (!process.Start())
                {
                    Log.Warn("Installer process could not be started");
                    process.Dispose();
                    return false;
                }
                Log.Debug("Waiting for installer process to end");
                // Blocks with no timeout until the installer ends.
                process.WaitForExit();
                exitCode = process.ExitCode;
                process.Dispose();
                return true;
            }
            catch (Exception e)
            {                
                Log.Warn("Failure during installation " + e.Message + " and reason " + e.StackTrace);
            }

            // Reached only after an exception; the process may still be running, for example if
            // WaitForExit failed, so it is killed before disposal.
            Log.Info("Installer has ended");
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // HasExited also throws this when Start itself threw and no process was ever
                // attached.
                Log.Warn("Process has already quit");
            }
            process.Dispose();
            return false;
        }

        public static bool VerifyExitCode(int exitCode)
        {
            return exitCode == 0;
        }
    }
}
