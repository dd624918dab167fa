using global::Shared.Utility;
using System;
using Shared.Debug;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Installs, starts and removes services through the service control manager's command-line
    /// tool `sc` (see ServiceStatus for how its output is read).
    /// </summary>
    public static class ServiceInstaller
    {
        /// <summary>
        /// sc's error when a service of that name already exists.
        /// </summary>
        private const int ErrorServiceExists = 1073;

        /// <summary>
        /// sc's error when the service is already running.
        /// </summary>
        private const int ErrorServiceAlreadyRunning = 1056;

        /// <summary>
        /// sc's error when the service is marked for deletion and is removed once its last
        /// handle closes.
        /// </summary>
        private const int ErrorServiceMarkedForDelete = 1072;

        private const int StateChangeTimeout = 30000;

        public static ServiceState GetServiceStatus(string serviceName)
        {
            return ServiceStatus.QueryState(serviceName);
        }

        public static bool ServiceIsInstalled(string serviceName)
        {
            var state = ServiceStatus.QueryState(serviceName);
            return state != ServiceState.NotInstalled && state != ServiceState.Unknown;
        }

        /// <summary>
        /// Stops the service, waits for Stopped and deletes it. Throws ApplicationException when
        /// it is not installed or sc refuses the delete.
        /// </summary>
        public static void Uninstall(string serviceName)
        {
            if (ServiceStatus.QueryState(serviceName) == ServiceState.NotInstalled)
            {
                throw new ApplicationException($"Service '{serviceName}' is not installed");
            }

            ServiceStatus.StopService(serviceName);
            if (!ServiceStatus.WaitForState(serviceName, ServiceState.Stopped, StateChangeTimeout))
            {
                Log.Warn($"Service '{serviceName}' did not stop, deleting it anyway");
            }

            var error = ServiceStatus.RunSc($"delete {ConsoleExecutor.QuoteArgument(serviceName)}", out var output);
            if (error == ErrorServiceMarkedForDelete)
            {
                Log.Info($"Service '{serviceName}' is already marked for deletion");
                return;
            }

            if (error != 0 && error != ServiceStatus.ErrorServiceDoesNotExist)
            {
                throw new ApplicationException($"Could not delete service '{serviceName}' (sc error {error}): {output.Trim()}");
            }
        }

        /// <summary>
        /// Creates the service (automatic start) unless it exists, then starts it and waits for
        /// Running. Throws ApplicationException when sc fails or the service does not run.
        /// </summary>
        public static void InstallAndStart(string serviceName, string displayName, string commandLine)
        {
            int error;
            string output;
            try
            {
                error = ServiceStatus.RunSc(
                    $"create {ConsoleExecutor.QuoteArgument(serviceName)} binPath= {ConsoleExecutor.QuoteArgument(commandLine)} DisplayName= {ConsoleExecutor.QuoteArgument(displayName)} start= auto",
                    out output);
            }
            catch (Exception e)
            {
                throw new ApplicationException($"Could not run sc create for '{serviceName}': {e.Message}", e);
            }

            if (error == ErrorServiceExists)
            {
                Log.Info($"Service '{serviceName}' already exists, starting it");
            }
            else if (error != 0)
            {
                throw new ApplicationException($"Could not install service '{serviceName}' (sc error {error}): {output.Trim()}");
            }

            try
            {
                error = ServiceStatus.RunSc($"start {ConsoleExecutor.QuoteArgument(serviceName)}", out output);
            }
            catch (Exception e)
            {
                throw new ApplicationException($"Could not run sc start for '{serviceName}': {e.Message}", e);
            }

            if (error != 0 && error != ErrorServiceAlreadyRunning)
            {
                throw new ApplicationException($"Could not start service '{serviceName}' (sc error {error}): {output.Trim()}");
            }

            if (!ServiceStatus.WaitForState(serviceName, ServiceState.Running, StateChangeTimeout))
            {
                throw new ApplicationException($"Service '{serviceName}' did not reach Running");
            }
        }
    }
}
