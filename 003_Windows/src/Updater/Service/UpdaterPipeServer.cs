/*
 * Serves the Installer over a named pipe using JSON-RPC. Each connection the pipe server opens is
 * wrapped so that text lines become messages. A JsonRpcWorker with a ClientJsonRpcService over the
 * shared Installer then handles those messages. Only the worker of the most recent connection is
 * kept in the field, and Dispose closes it along with the server under a lock.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Windows.Shared;
using Windows.Shared.Pipe;

namespace Windows.Updater.Service
{
    public class UpdaterPipeServer : IDisposable
    {
        private readonly Installer _installer;
        private readonly ICommunicationServer _pipeServer;
        private JsonRpcWorker _jsonRpcWorker;
        private readonly object _lock = new object();


        public UpdaterPipeServer(Installer installer, string pipeName, string debugName)
        {
            _installer = installer;

            _pipeServer =
                new PipeServerFactory(pipeName, PipeServerFactory.UserAccessRule, debugName).Create(false);
            _pipeServer.OnConnectionOpen += PipeServerOnConnectionOpen;
        }

        public void Start()
        {
            _pipeServer.Start();
        }

        private void PipeServerOnConnectionOpen(ICommunication communication)
        {
            // Each line of text on the pipe becomes one JSON-RPC message.
            var messageCommunication = new TextLineStreamToMessageCommunication(communication);

            // Replaces the field, so Dispose reaches only the worker created for the latest
            // connection.
            _jsonRpcWorker = new JsonRpcWorker(new ClientJsonRpcService(_installer), messageCommunication,
                "pipeCommunication");
            _jsonRpcWorker.Start();
        }


        public void Dispose()
        {
            // UpdateService calls this from both Stopping and Dispose. The lock serialises those
            // calls, and nulling the field keeps the second call from disposing the worker again.
            lock (_lock)
            {
                _pipeServer.Dispose();
                _jsonRpcWorker?.Dispose();
                _jsonRpcWorker = null;
            }
        }
    }
}
