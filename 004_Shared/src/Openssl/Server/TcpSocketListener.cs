using System;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Network;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Openssl.Server
{
    /// <summary>
    /// Accepts TCP connections on a loopback port and hands each one, on a thread of its own, to
    /// OnConnectionOpen. Whether the service quits when a connection is lost is up to whoever
    /// serves the connection (LiveApp), so the listener keeps accepting until it is disposed.
    /// </summary>
    public class TcpSocketListener : ICommunicationServer
    {
        private readonly TcpListener _listener;
        private readonly string _name;
        private LongThreadHandle _acceptThread;

        public event ConnectionOpenDelegate OnConnectionOpen;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _name = name;
        }

        public void Start()
        {
            _listener.Start();
            Log.Info($"'{_name}' listens on {_listener.LocalEndpoint}");
            _acceptThread = LongThread.Run(AcceptConnections, $"{_name} TcpSocketListener");
        }

        /// <summary>
        /// Stops accepting; connections already handed out stay open.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            _acceptThread?.Wait();
        }

        private void AcceptConnections()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = _listener.AcceptSocket();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    Log.Debug($"'{_name}' stopped accepting: {e.Message}");
                    return;
                }

                var communication = new TcpSocketCommunication(socket);
                LongThread.Run(() => Open(communication), $"{_name} connection");
            }
        }

        /// <summary>
        /// A connection its handler fails on is closed; the listener goes on.
        /// </summary>
        private void Open(ICommunication communication)
        {
            try
            {
                OnConnectionOpen?.Invoke(communication);
            }
            catch (Exception e)
            {
                Log.Warn($"'{_name}' dropped a connection: {e.Message}");
                communication.Dispose();
            }
        }
    }
}
