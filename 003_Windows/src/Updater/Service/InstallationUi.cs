/*
 * Runs the updater's UI as a separate process in the current user's session and drives it over
 * JSON-RPC on a named pipe, where this side acts as the client. Start launches the executable that
 * sits beside the running assembly, then connects the pipe. Show sends a one-way notification.
 * ShowErrorAndGetInput sends a request and waits for a bool reply. Calling any command before a
 * successful Start throws IOException. Dispose asks the UI to exit, waits up to five seconds, and
 * then kills the process.
 */
using System;
using System.IO;
using System.Reflection;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Debug;
using System.IO.Pipes;
using Windows.Shared.Pipe;
using Windows.Shared.Utils;
using static Windows.Shared.Utils.ProcessExtensions;

namespace Windows.Updater.Service
{

	public class InstallationUi: IDisposable
	{
		private const string PipeName = "evsatix.updater.ui";
		private static readonly string UiExecutableName = $"EvsaTix SDP Updater UI.exe";
		private const string UiName = "EvsaTix SDP Updater UI";
		/// <summary>
		/// Passed to PipeClientFactory as its connection timeout for reaching the UI's pipe.
		/// </summary>
		private const int UiConnectionTimeout = 10;

		// 5 seconds is a very conservative timeout to make sure we don't hang the installer
		// database locked and previous installation can still be ongoing
		private const int ExitTimeout = 5;

		private readonly PipeClientFactory _clientPipeFactory;
		/// <summary>
		/// Stays null until StartClientConnection succeeds. The send methods check for null and
		/// throw IOException in that case.
		/// </summary>
		private JsonRpcWorker _jsonRpcWorker;
		private ProcessInformation? _process;


		public InstallationUi()
		{
			_clientPipeFactory = new PipeClientFactory(PipeName, UiConnectionTimeout);
		}


		public void Dispose()
		{
			Log.Debug($"Dispose installer UI");
			try
			{
				Exit();
			}
			catch (IOException exception)
			{
				Log.Warn(exception.Message);
			}

			try
			{
				// ExitTimeout is in seconds and WaitForExit takes milliseconds, so 5 becomes 5000
				// ms. The UI is terminated only if it is still running after that time.
				if (!_process.GetProcess().WaitForExit(ExitTimeout * 1000))
				{
					Log.Debug($"Terminate installer UI");
					_process.TerminateProcess();
				}
			}
			catch (Exception exception)
			{
				Log.Warn(exception.Message);
			}

			_process = null;
		}

		public bool Start()
		{
			// Location can yield a null directory, for example for an assembly loaded without a
			// file path. Start then fails without launching anything.
			var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if (assemblyDir == null)
			{
				Log.Error($"Could not get assembly path for updater ui");
				return false;
			}
			
			var installationUiPath = Path.Combine(assemblyDir, UiExecutableName);

			string workingDirectory = Path.GetDirectoryName(installationUiPath);
			_process = StartProcessAsCurrentUser(installationUiPath, null, workingDirectory);
			if (!_process.HasValue)
			{
				Log.Error($"Ui process handle is invalid");
				return false;
			}
			
			Log.Debug($"Starting client connection");
			return StartClientConnection();
		}

		private bool StartClientConnection()
		{
			try
			{
				var stream = _clientPipeFactory.Create();
				// The worker uses a NullJsonRpcService, so this side exposes no methods of its own
				// to the UI. It only sends notifications and requests.
				_jsonRpcWorker = new JsonRpcWorker(new NullJsonRpcService(), stream, "evsatix.updater.ui_jsonrpc");
				_jsonRpcWorker.Start();
				return true;
			}
			catch (Exception e)
			{
				Log.Warn($"Could not start installation UI pipe connection due to {e.Message}");
				return false;
			}
		}

		public void Show()
		{
			SendRpcNotification("show");
		}

		private void Hide()
		{
			SendRpcNotification("hide");
		}

		public bool ShowErrorAndGetInput()
		{
			return SendRpcCommand("error_with_input");
		}

		private void Exit()
		{
			SendRpcNotification("exit");
		}
		
		private void SendRpcNotification(string api)
		{
			Log.Debug($"Sending client ui command {api}");

			if (_jsonRpcWorker == null)
			{
				throw new IOException("Could not send command, connection doesn't exist");
			}

			_jsonRpcWorker.Notification(api);
		}

		private bool SendRpcCommand(string api)
		{
			Log.Debug($"Sending client ui command {api}");

			if (_jsonRpcWorker == null)
			{
				throw new IOException("Could not send command, connection doesn't exist");
			}

			// Blocks until the UI replies to "error_with_input" and returns the bool it sends
			// back.
			return _jsonRpcWorker.RequestWithObject<bool>(api);
		}
	}
}
