using System;
using System.Collections.Concurrent;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Service;
using Shared.Service.Interfaces;
using Windows.Shared.Pipe;

namespace EvsaTix.Tests
{
    /// <summary>
    /// Stands in for the updater service on its pipe (evsatix.updater.service, or a path): it
    /// accepts every update{path} and keeps the paths.
    /// </summary>
    public class UpdaterServiceStandIn : IJsonRpcService, IJsonRpcServiceOnConnectionFactory, IDisposable
    {
        private readonly ServiceListener _listener;

        public UpdaterServiceStandIn(string pipe = "evsatix.updater.service")
        {
            _listener = new ServiceListener(new PipeServerFactory(pipe, PipeServerFactory.AdminAccessRule, "updater stand-in"), this);
            _listener.Start();
        }

        public BlockingCollection<string> Paths { get; } = new BlockingCollection<string>();

        public IJsonRpcService CreateService() => this;

        public bool update(string path)
        {
            Paths.Add(path);
            return true;
        }

        public void on_error(long code, string message) { }

        public void Dispose()
        {
            _listener.Dispose();
        }
    }
}
