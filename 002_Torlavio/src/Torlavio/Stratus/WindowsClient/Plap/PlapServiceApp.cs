using Shared.Client.App;
using Shared.Client.Logic;
using Shared.Service;
using Shared.Service.Interfaces;

namespace Torlavio.Stratus.WindowsClient.Plap
{
    /// <summary>
    /// The PLAP service: runs the logic without waiting for a UI and serves the logon screen's
    /// credential provider, and the configurator, on the given server.
    /// </summary>
    public class PlapServiceApp : ApplicationContext, ISystemService
    {
        private readonly ServiceListener _serviceListener;

        public PlapServiceApp(LogicFactory logicFactory, IServiceServerCommunicationFactory serverFactory,
            IJsonRpcServiceOnConnectionFactory serviceFactory)
            : base(logicFactory, false)
        {
            _serviceListener = new ServiceListener(serverFactory, serviceFactory);
        }

        /// <summary>
        /// Starts serving the pipe, then the logic; blocking returns once the logic ends.
        /// </summary>
        public void StartService(bool blocking = false)
        {
            _serviceListener.Start();
            StartBusinessLogic();
            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }

        public void Stopping()
        {
            _serviceListener.Dispose();
            ShutdownBusinessLogic();
        }

        public override void Dispose()
        {
            _serviceListener.Dispose();
            base.Dispose();
        }
    }
}
