using global::Shared.Utility;
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Debug;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Queries and stops services through the service control manager's command-line tool `sc`,
    /// reading the STATE line and the error code the way sc.exe prints them.
    /// </summary>
    public static class ServiceStatus
    {
        /// <summary>
        /// sc's error when the named service does not exist.
        /// </summary>
        internal const int ErrorServiceDoesNotExist = 1060;

        /// <summary>
        /// sc's error when a stop is sent to a service that is not running.
        /// </summary>
        internal const int ErrorServiceNotActive = 1062;

        private const string ScCommand = "sc";
        private const string StateLabel = "STATE";
        private const int PollInterval = 500;
        private const int StopTimeout = 30000;
        private static readonly Regex FailedPattern = new Regex(@"FAILED\s+(\d+)");

        /// <summary>
        /// Sends a stop and waits until the service reports Stopped (or is gone). Returns at once
        /// when the service is not installed; throws ApplicationException when it does not stop in
        /// time or the stop is refused.
        /// </summary>
        public static void StopServiceAndWaitForExit(string serviceName)
        {
            var state = QueryState(serviceName);
            if (state == ServiceState.NotInstalled || state == ServiceState.Stopped)
            {
                Log.Debug($"Service '{serviceName}' is {state}, nothing to stop");
                return;
            }

            StopService(serviceName);

            if (!WaitForState(serviceName, ServiceState.Stopped, StopTimeout))
            {
                throw new ApplicationException($"Service '{serviceName}' did not stop within {StopTimeout} ms");
            }
        }

        /// <summary>
        /// Runs `sc query`: NotInstalled for error 1060, the parsed STATE otherwise, Unknown
        /// when sc cannot run, fails in another way or prints no state.
        /// </summary>
        internal static ServiceState QueryState(string serviceName)
        {
            int error;
            string output;
            try
            {
                error = RunSc($"query {ConsoleExecutor.QuoteArgument(serviceName)}", out output);
            }
            catch (Exception e)
            {
                Log.Warn($"Could not run sc query '{serviceName}': {e.Message}");
                return ServiceState.Unknown;
            }

            if (error == ErrorServiceDoesNotExist)
            {
                return ServiceState.NotInstalled;
            }

            if (error != 0)
            {
                Log.Warn($"sc query '{serviceName}' failed with error {error}: {output.Trim()}");
                return ServiceState.Unknown;
            }

            return ParseState(output);
        }

        /// <summary>
        /// Sends a stop; a service that is not running (1062) or not installed (1060) counts as
        /// stopped. Any other failure throws ApplicationException.
        /// </summary>
        internal static void StopService(string serviceName)
        {
            var error = RunSc($"stop {ConsoleExecutor.QuoteArgument(serviceName)}", out var output);
            if (error != 0 && error != ErrorServiceNotActive && error != ErrorServiceDoesNotExist)
            {
                throw new ApplicationException($"Could not stop service '{serviceName}' (sc error {error}): {output.Trim()}");
            }
        }

        /// <summary>
        /// Polls `sc query` until the service reaches the state, or is removed while waiting for
        /// Stopped; false on timeout, or at once when a service awaited as Running has stopped.
        /// </summary>
        internal static bool WaitForState(string serviceName, ServiceState wanted, int timeoutMilliseconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var state = QueryState(serviceName);
                if (state == wanted || (wanted == ServiceState.Stopped && state == ServiceState.NotInstalled))
                {
                    return true;
                }

                if (wanted == ServiceState.Running && (state == ServiceState.Stopped || state == ServiceState.NotInstalled))
                {
                    Log.Warn($"Service '{serviceName}' is {state} instead of starting");
                    return false;
                }

                if (stopwatch.ElapsedMilliseconds >= timeoutMilliseconds)
                {
                    Log.Warn($"Service '{serviceName}' is {state}, not {wanted}, after {timeoutMilliseconds} ms");
                    return false;
                }

                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// Runs sc with the arguments and returns its result: 0 on success, otherwise the Win32
        /// error that sc prints as "[SC] ... FAILED 1060:", or its exit code when it prints none
        /// (the printed code also survives where exit codes are cut to 8 bits). stdout and stderr
        /// are read to the end before waiting so a full pipe cannot block it.
        /// </summary>
        internal static int RunSc(string arguments, out string output)
        {
            Log.Debug($"Running '{ScCommand} {arguments}'");
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(ScCommand, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                var error = new StringBuilder();
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (args.Data != null)
                    {
                        error.AppendLine(args.Data);
                    }
                };

                process.Start();
                process.BeginErrorReadLine();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (error.Length > 0)
                {
                    output += error.ToString();
                }

                return process.ExitCode == 0 ? 0 : PrintedError(output) ?? process.ExitCode;
            }
        }

        private static int? PrintedError(string output)
        {
            var match = FailedPattern.Match(output);
            return match.Success && int.TryParse(match.Groups[1].Value, out var error) ? error : (int?)null;
        }

        /// <summary>
        /// Reads the number of a line such as "STATE              : 4  RUNNING".
        /// </summary>
        private static ServiceState ParseState(string output)
        {
            foreach (var rawLine in output.Split('\n'))
            {
                var line = rawLine.Trim();
                if (!line.StartsWith(StateLabel, StringComparison.Ordinal))
                {
                    continue;
                }

                var colon = line.IndexOf(':');
                if (colon < 0 || line.Substring(StateLabel.Length, colon - StateLabel.Length).Trim().Length != 0)
                {
                    continue;
                }

                var value = line.Substring(colon + 1).Trim().Split(' ')[0];
                if (int.TryParse(value, out var number) && Enum.IsDefined(typeof(ServiceState), number) && number > 0)
                {
                    return (ServiceState)number;
                }
            }

            Log.Warn($"No service state in sc output: {output.Trim()}");
            return ServiceState.Unknown;
        }
    }
}
