/*
 * The pipe server is created unstarted and subscribed to in the constructor, so no client can be
 * accepted before the handler is attached; Start then begins accepting. Disposal closes the pipe
 * server first and then the LiveApp, passing killConnections through.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Windows.Shared.Pipe.Interfaces;

namespace Windows.Shared.Pipe
{
    /// <summary>
    /// Bridges pipe connections to LiveApp sessions and also exposes the raw PipeCommunication of
    /// each started session to subscribers.
    /// </summary>
    public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
    {
        private readonly ICommunicationServer _pipeServer;
        private readonly LiveApp _liveApp;
        public event PipeStreamOpenDelegate OnPipeStreamOpen;

        public PipeServiceListener(IActionCenterConsumer actionCenter, string pipeServerName, bool quitOnConnectionLost, string debugName, bool useLimitedRpc, string allowedUser = null)
        {
            _liveApp = new LiveApp(actionCenter, quitOnConnectionLost, useLimitedRpc);

            // Only interactive users get access to the pipe; allowedUser, when set, narrows this
            // further to one account.
            _pipeServer = new PipeServerFactory(pipeServerName, PipeServerFactory.UserAccessRule, debugName, allowedUser: allowedUser).Create(false);
            _pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
        }

        public void Dispose()
        {
            Dispose(true);
        }
        
        public void Dispose(bool killConnections)
        {
            _pipeServer.Dispose();
            _liveApp.Dispose(killConnections);
        }

        public void Start()
        {
            _pipeServer.Start();
        }

        private void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            // This handler runs on the pipe server's worker thread, so the next client waits until
            // it returns.
            var octetCommunicationWrapper = new TextLineStreamToMessageCommunication(octetCommunication);

            var serviceConnection = _liveApp.StartServiceConnection(octetCommunicationWrapper);
            if (serviceConnection == null) // Failed opening session
            {
                // Disposing disconnects the client, which lets the pipe server accept another one.
                octetCommunication.Dispose();
                return;
            }

            // Only pipe-backed communications are announced, and only after the session has
            // started.
            if (octetCommunication is PipeCommunication pipeCommunication)
            {
                OnPipeStreamOpen?.Invoke(pipeCommunication);
            }
        }
    }
}
