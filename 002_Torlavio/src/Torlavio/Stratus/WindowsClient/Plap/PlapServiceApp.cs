using Shared.Client.App;
using Shared.Client.Logic;
using Shared.Service;
using Shared.Service.Interfaces;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Torlavio.Stratus.WindowsClient.Plap
{
    /// <summary>
    /// The PLAP service: runs the logic without waiting for a UI and serves the logon screen's
    /// credential provider, and the configurator, on the given server. On stop, the user's login
    /// context ends as at a logoff.
    /// </summary>
    public class PlapServiceApp : ApplicationContext, ISystemService
    {
        private readonly ServiceListener _serviceListener;
        private readonly IPlapSessionConsumer _plapSessionConsumer;

        public PlapServiceApp(LogicFactory logicFactory, IServiceServerCommunicationFactory serverFactory,
            IJsonRpcServiceOnConnectionFactory serviceFactory, IPlapSessionConsumer plapSessionConsumer)
            : base(logicFactory, false)
        {
            _serviceListener = new ServiceListener(serverFactory, serviceFactory);
            _plapSessionConsumer = plapSessionConsumer;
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
            _plapSessionConsumer.LoggedOutPlapUser();
            ShutdownBusinessLogic();
        }

        public override void Dispose()
        {
            _serviceListener.Dispose();
            base.Dispose();
        }
    }
}
