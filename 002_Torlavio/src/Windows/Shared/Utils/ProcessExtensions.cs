using System;
using System.Diagnostics;
using Shared.Debug;

namespace Windows.Shared.Utils
{
    /// <summary>
    /// Starts, waits for and terminates processes for the logged-on user. On Windows the job is a
    /// process in the user's session; this implementation starts it with Process.Start as the
    /// current user, which is what Mono offers for the same job.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// Returns null (and logs) when the process could not be started.
        /// </summary>
        public static ProcessInformation? StartProcessAsCurrentUser(string path, string args = null, string workingDirectory = null, bool visible = true)
        {
            var startInfo = new ProcessStartInfo(path, args?.Trim() ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = !visible,
                WindowStyle = visible ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                WorkingDirectory = workingDirectory ?? string.Empty
            };

            try
            {
                var process = Process.Start(startInfo);
                if (process == null)
                {
                    Log.Warn($"No process was started for '{path}'");
                    return null;
                }

                Log.Debug($"Started '{path}' with process id {process.Id}");
                return new ProcessInformation(process);
            }
            catch (Exception e)
            {
                Log.Warn($"Could not start '{path}': {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Waits up to the given time; true when the process has exited (or none was started).
        /// </summary>
        public static bool WaitForProcess(ProcessInformation? processInformation, int milliseconds)
        {
            var process = processInformation?.Process;
            if (process == null)
            {
                Log.Debug("No process to wait for");
                return true;
            }

            return process.WaitForExit(milliseconds);
        }

        /// <summary>
        /// Kills the process if it is still running; does nothing for the default value.
        /// </summary>
        public static void TerminateProcess(ProcessInformation processInformation)
        {
            var process = processInformation.Process;
            if (process == null || process.HasExited)
            {
                return;
            }

            Log.Debug($"Killing process {processInformation.ProcessId}");
            process.Kill();
        }

        public static void TerminateProcess(this ProcessInformation? processInformation)
        {
            if (processInformation.HasValue)
            {
                TerminateProcess(processInformation.Value);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when no process was started.
        /// </summary>
        public static Process GetProcess(this ProcessInformation? processInformation)
        {
            return processInformation?.Process ?? throw new InvalidOperationException("No process was started");
        }
    }
}
