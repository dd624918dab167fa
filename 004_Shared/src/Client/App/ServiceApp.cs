using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    /// <summary>
    /// The headless service: signs in without waiting for a UI, answers the login prompts from the
    /// stored configuration and serves the configurator on the given server.
    /// </summary>
    public class ServiceApp : ApplicationContext, ISystemService
    {
        private readonly ServiceUiHandler _serviceUiHandler;
        private readonly ServiceListener _serviceListener;

        public ServiceApp(ActionCenter actionCenter, IServiceServerCommunicationFactory serverFactory,
            IConfiguratorManager configuratorManager, LogicFactory logicFactory)
            : base(logicFactory, false)
        {
            _serviceUiHandler = new ServiceUiHandler(actionCenter, configuratorManager);
            _serviceListener = new ServiceListener(serverFactory,
                new HeadlessConnectionFactory(new ConfigureParser(configuratorManager), _serviceUiHandler));
        }

        /// <summary>
        /// Starts serving the configurator, then the logic; blocking returns once the logic ends.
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

        /// <summary>
        /// Stops answering prompts and the configurator, then shuts the logic down.
        /// </summary>
        public void Stopping()
        {
            _serviceUiHandler.Dispose();
            _serviceListener.Dispose();
            ShutdownBusinessLogic();
        }

        public override void Dispose()
        {
            _serviceUiHandler.Dispose();
            _serviceListener.Dispose();
            base.Dispose();
        }
    }
}
