/*
 * Accepts connections from a communication server and gives each one its own JSON-RPC worker. When
 * a connection opens, the raw communication is wrapped as a line-based message stream and bound to
 * a new service from the factory. Dispose releases only the server; this class starts the workers
 * but keeps no reference to them.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceListener : IDisposable
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;

        private ICommunicationServer _communicationServer;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, IJsonRpcServiceOnConnectionFactory serviceFactory)
        {
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Dispose()
        {
            _communicationServer?.Dispose();
        }

        /// <summary>
        /// Call this once, because a second call replaces the server without disposing the previous
        /// one. The handler is attached before the server accepts its first connection.
        /// </summary>
        public void Start()
        {
            // The factory receives false as is; the server it returns is the only resource Dispose
            // releases.
            _communicationServer = _communicationServerFactory.Create(false);

            _communicationServer.OnConnectionOpen += OnConnectionOpen;
            _communicationServer.Start();
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            var stream = new TextLineStreamToMessageCommunication(communication);
            // Each connection gets a fresh service instance, so no per-connection state in the
            // service is shared. The label and the true flag go to the worker unchanged.
            var worker = new JsonRpcWorker(_serviceFactory.CreateService(), stream, "pipeCommunication", true);
            worker.Start();
        }

    }
}
