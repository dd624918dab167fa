/*
 * Accepts UI clients on a TCP port. Each opened socket is wrapped in a WebSocket server
 * connection, started, and then handed to a LiveApp that serves the live UI protocol on it.
 * Disposing stops the listener first and then, if asked, the open UI connections.
 */
namespace Shared.Client.Service
{
    using Client.Logic.Components.Ui.Interfaces;

    using Openssl.Server;

    using Base.Stream.Interfaces;
    using AppConnection;
    using Websocket.Server;
    using System;

    public class TcpServiceListener : IServiceListener, IDisposable
    {
        private readonly TcpSocketListener _tcpListener;
        private readonly LiveApp _liveApp;

        public TcpServiceListener(IActionCenterConsumer actionCenter, int port, bool quitOnConnectionLost)
        {
            // Built without limited RPC, so an incoming connection can become the main one.
            _liveApp = new LiveApp(actionCenter, quitOnConnectionLost);

            _tcpListener = new TcpSocketListener(port, "Service", quitOnConnectionLost);
            _tcpListener.OnConnectionOpen += Listener_OnConnectionOpen;
        }

        public void Dispose(bool killConnections)
        {
            _tcpListener.Dispose();
            _liveApp.Dispose(killConnections);
        }

        /// <summary>
        /// Plain Dispose also closes all open UI connections.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    
        public void Start()
        {
             _tcpListener.Start();
        }

        void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            var websocketServerConnection = new WebsocketServerConnection(octetCommunication, "Service Listener");
            websocketServerConnection.Start();

            var uiConnection = _liveApp.StartServiceConnection(websocketServerConnection);

            // If LiveApp hands back no connection, the raw socket is disposed so it does not stay
            // open.
            if (uiConnection == null)
            {
                octetCommunication.Dispose();
            }
        }

    }
}
