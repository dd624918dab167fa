/*
 * Runs the user-side part of a PLAP login. First it launches the service executable as the current
 * user with the utility wait option and waits on that process. Then it opens a pipe listener
 * restricted to DOMAIN\name and launches the UI executable with the plap option. Dispose cancels
 * pending steps, disposes the listener and terminates the UI process, and only traces any failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Torlavio.Stratus.WindowsClient.Plap.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Windows.Shared.UserSessionInfo;
using Windows.Shared.Utils;
using static Windows.Shared.Utils.ProcessExtensions;

namespace Torlavio.Stratus.WindowsClient.Plap.Login
{
    public class UserLoginContext : IDisposable
    {
        /// <summary>
        /// Both argument strings begin with a space; they select the "--plap" verb and the hidden
        /// "utility" verb with -w defined in the Proxy options.
        /// </summary>
        private const string UiParams = " --plap";
        private const string ServiceParams = " utility -w";

        /// <summary>
        /// StartNew only checks this token before a task starts, so cancelling stops a step that
        /// has not begun but does not interrupt a running one.
        /// </summary>
        private readonly CancellationTokenSource _clientCancellationToken = new CancellationTokenSource();
        private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
        private readonly string _uiPath;
        private readonly string _servicePath;
        private readonly WindowsUser _user;

        private IServiceListener _serviceListener;
        /// <summary>
        /// Stays without a value until StartClient gets a process handle.
        /// </summary>
        private ProcessInformation? _process;

        public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory, string uiPath, string servicePath, WindowsUser user)
        {
            _serviceListenerFactory = serviceListenerFactory;
            _uiPath = uiPath;
            _servicePath = servicePath;
            _user = user;
        }

        public void Dispose()
        {
            // Cancelling first means a Run that has not yet reached its next step fails its await
            // and returns false.
            _clientCancellationToken.Cancel();

            try
            {
                _serviceListener?.Dispose();
            }
            catch (Exception e)
            {
                Log.Trace($"Service listener threw error '{e.Message}'");
            }

            try
            {
                TerminateProcess(_process);
            }
            catch (Exception e)
            {
                Log.Trace($"Failed to terminate process '{e.Message}'");
            }
        }

        private void TerminateProcess(ProcessInformation? processHandle)
        {
            // Nothing is terminated when no UI process was started.
            if (!_process.HasValue)
            {
                return;
            }

            Log.Info("Terminating EvsaTix process");
            ProcessExtensions.TerminateProcess(processHandle ?? new ProcessInformation());
        }

        /// <summary>
        /// Returns false if either step throws or the UI could not be started; the UI is started
        /// only after the wait has completed.
        /// </summary>
        public async Task<bool> Run()
        {
            try
            {
                // WaitForWindows catches its own exceptions, so this catch mostly sees a
                // cancellation from Dispose; the UI step runs only after the wait task has
                // finished.
                await Task.Factory.StartNew(WaitForWindows, _clientCancellationToken.Token);
            }
            catch (Exception e)
            {
                Log.Error($"Error occured when waiting for tray '{e.Message}'");
                return false;
            }
            try
            {
                // A false from StartClient (failed start or no handle) makes Run return false as
                // well.
                if (!await Task.Factory.StartNew(StartClient, _clientCancellationToken.Token))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error occured when starting client process '{e.Message}'");
                return false;
            }

            return true;
        }

        private bool WaitForWindows()
        {
            try
            {
                Log.Info($"Waiting for Windows to boot '{_servicePath}'");
                // The utility verb's -w waits for the Windows tray to load and then returns, and
                // WaitForProcess is given 60000 as its limit for that process.
                WaitForProcess(StartProcessAsCurrentUser(_servicePath, ServiceParams, null, false), 60000);
            }
            catch (Exception e)
            {
                Log.Error($"Waiting for Windows failed with '{e.Message}'");
                return false;
            }

            return true;
        }

        private bool StartClient()
        {
            // An earlier listener is disposed before a new one is made, so repeated calls leave a
            // single listener.
            _serviceListener?.Dispose();
            // The factory also registers the new listener with the claims handler, so stream opens
            // on it trigger token renewal.
            _serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user));
            _serviceListener.Start();

            Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");

            try
            {
                _process = StartProcessAsCurrentUser(_uiPath, UiParams, null, true);

                // A handle without a value counts as failure even though no exception was thrown.
                if (!_process.HasValue)
                {
                    Log.Error("Invalid process handle returned when starting UI for PLAP");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Could not start process '{e.Message}'");
                return false;
            }

            return true;
        }

        private static string CreateUserId(WindowsUser user)
        {
            return $@"{user.Domain}\{user.Name}";
        }
    }
}
