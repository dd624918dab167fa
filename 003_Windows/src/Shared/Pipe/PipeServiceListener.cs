/*
 * Listens on a named pipe that interactive users can open. Each accepted byte stream is turned
 * into a line-based message channel and handed to a LiveApp as a service connection. If LiveApp
 * refuses the connection, the pipe is closed at once. If it accepts and the stream is a
 * PipeCommunication, OnPipeStreamOpen is raised. The server is created unstarted, so Start must be
 * called after construction.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
	public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
	{
		private readonly ICommunicationServer _pipeServer;
		private readonly LiveApp _liveApp;

		public event PipeStreamOpenDelegate OnPipeStreamOpen;


		public PipeServiceListener(IActionCenterConsumer actionCenter,
			string pipeServerName, bool quitOnConnectionLost, string debugName,
			bool useLimitedRpc, string allowedUser = null)
		{
			_liveApp = new LiveApp(actionCenter, quitOnConnectionLost, useLimitedRpc);

			_pipeServer = new PipeServerFactory(pipeServerName, PipeServerFactory.UserAccessRule, debugName,
				allowedUser: allowedUser).Create(false);
			// The handler is attached before Start can ever run, so the first connection cannot be
			// missed.
			_pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		public void Dispose(bool killConnections)
		{
			// The pipe server is disposed first so that no new connections arrive while LiveApp is
			// shutting down. The killConnections flag is passed through to LiveApp.
			_pipeServer.Dispose();
			_liveApp.Dispose(killConnections);
		}

		public void Start()
		{
			_pipeServer.Start();
		}


		private void Listener_OnConnectionOpen(ICommunication octetCommunication)
		{
			var messageCommunication = new TextLineStreamToMessageCommunication(octetCommunication);

			var serviceConnection = _liveApp.StartServiceConnection(messageCommunication);
			// A null result means LiveApp did not take the connection. The raw stream must then be
			// disposed here, because nothing else holds it.
			if (serviceConnection == null)
			{
				//No connection received, life app will no be updated, close pipe
				octetCommunication.Dispose();
				return;
			}

			if (octetCommunication is PipeCommunication pipeStream)
			{
				OnPipeStreamOpen?.Invoke(pipeStream);
			}
		}
	}
}
