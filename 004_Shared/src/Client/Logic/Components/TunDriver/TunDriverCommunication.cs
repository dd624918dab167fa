using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Communication.JsonRpc;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// The JSON-RPC link to the tunnel service, one connection from the factory at a time, and the
    /// relay of every site's control channel. When the connection breaks or is disposed, each site
    /// that has used its control channel gets the error event, and Connect opens a new connection.
    /// </summary>
    public class TunDriverCommunication : ITunDriverControlChannelCommunication, IDisposable
    {
        private const int RequestTimeout = 30000;
        private const long MethodNotFound = -32601;
        private const long InvalidParams = -32602;

        private readonly ITextCommunicationFactory _communicationFactory;
        private readonly ConcurrentDictionary<string, bool> _controlChannelSites = new ConcurrentDictionary<string, bool>();
        private readonly object _lock = new object();
        private JsonRpcWorker _worker;

        public event TunDriverConnectionChangedDelegate OnConnectionChanged;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        public TunDriverCommunication(TunDriverRpcService rpcService, ITextCommunicationFactory communicationFactory)
        {
            RpcService = rpcService;
            _communicationFactory = communicationFactory;

            rpcService.OnLog += message => Log.Debug("TUN driver: " + message);
            rpcService.OnSendTo += (id, siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
            rpcService.OnSendToError += (id, siteId) => OnControlChannelErrorReceived?.Invoke(siteId);
        }

        /// <summary>
        /// Receives the calls of the service; its handlers run on the connection's thread.
        /// </summary>
        public TunDriverRpcService RpcService { get; }

        public bool Connected
        {
            get
            {
                lock (_lock)
                {
                    return _worker != null;
                }
            }
        }

        /// <summary>
        /// Does nothing while connected. Throws IOException when the service cannot be reached.
        /// </summary>
        public void Connect()
        {
            JsonRpcWorker worker;
            lock (_lock)
            {
                if (_worker != null)
                {
                    return;
                }

                worker = new JsonRpcWorker(RpcService, Open(), "TUN driver", true);
                worker.OnDisconnected += () => HandleDisconnected(worker);
                _worker = worker;
            }

            Log.Info("Connected to TUN driver.");
            OnConnectionChanged?.Invoke(true);
            worker.Start();
        }

        /// <summary>
        /// Sends a request and waits for the answer. A service that does not know the method or
        /// its parameters gives NotImplementedException or FormatException; no connection or no
        /// answer in time gives IOException, an error answer RpcException.
        /// </summary>
        public object Request(string method, object parameters)
        {
            var task = Worker().RequestWithObjectTask<object>(method, parameters);
            try
            {
                if (!task.Wait(RequestTimeout))
                {
                    throw new IOException($"TUN driver did not answer '{method}' in time.");
                }
            }
            catch (AggregateException e)
            {
                var error = (e.InnerException as RpcException)?.RpcError;
                if (error?.Code == MethodNotFound)
                {
                    throw new NotImplementedException($"TUN driver does not know '{method}'. {error.Message}", e.InnerException);
                }

                if (error?.Code == InvalidParams)
                {
                    throw new FormatException($"TUN driver does not accept the parameters of '{method}'. {error.Message}", e.InnerException);
                }

                if (e.InnerException is InvalidOperationException)
                {
                    throw new IOException(e.InnerException.Message, e.InnerException);
                }

                ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
            }

            return task.Result;
        }

        /// <summary>
        /// Sent as the notification send_to {id, site-id, message}. The service answers a message it
        /// cannot deliver with on_send_to_error.
        /// </summary>
        public void SendControlChannelMessage(TunDriverControlChannelMessageContract message)
        {
            _controlChannelSites[message.SiteId] = true;
            try
            {
                Worker().Notification("send_to", message);
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                OnControlChannelErrorReceived?.Invoke(message.SiteId);
                throw new IOException("Control channel message not sent. " + e.Message, e);
            }
        }

        public void Dispose()
        {
            JsonRpcWorker worker;
            lock (_lock)
            {
                worker = _worker;
            }

            // The worker reports its end through OnDisconnected, which does the rest.
            worker?.Dispose();
        }

        private ITextMessageCommunication Open()
        {
            try
            {
                return _communicationFactory.Create();
            }
            catch (Exception e) when (e is TimeoutException || e is UnauthorizedAccessException)
            {
                throw new IOException("TUN driver is not reachable. " + e.Message, e);
            }
        }

        private JsonRpcWorker Worker()
        {
            lock (_lock)
            {
                return _worker ?? throw new IOException("Not connected to TUN driver.");
            }
        }

        private void HandleDisconnected(JsonRpcWorker worker)
        {
            lock (_lock)
            {
                if (_worker != worker)
                {
                    return;
                }

                _worker = null;
            }

            Log.Info("Connection to TUN driver is closed.");
            OnConnectionChanged?.Invoke(false);
            foreach (var siteId in _controlChannelSites.Keys)
            {
                OnControlChannelErrorReceived?.Invoke(siteId);
            }
        }
    }
}
