/*
 * Serves the configuration RPC methods with no interactive UI. The UI handler acts as the config
 * handler for reloads and also supplies status, errors and logout.
 */
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Headless
{
    class HeadlessJsonRpcService : ConfiguratorJsonRpcService
    {
        private readonly ServiceUiHandler _serviceUiHandler;


        /// <summary>
        /// The same handler object goes to the base as its config handler, so Reload and
        /// RequestLogout reach one instance.
        /// </summary>
        public HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : base(configureParser, serviceUiHandler)
        {
            _serviceUiHandler = serviceUiHandler;
        }
        protected override void Logout()
        {
            _serviceUiHandler.RequestLogout();
        }

        public override StatusContract get_status()
        {
            Debug.Log.Info("Received status request");
            return new StatusContract
            {
                Status = _serviceUiHandler.GetConnectionStatus(),
                Errors = _serviceUiHandler.GetLastErrors()
            };
        }

        /// <summary>
        /// Errors from the RPC layer are only logged here; nothing is sent back or retried.
        /// </summary>
        public override void on_error(long code, string message)
        {
            Debug.Log.Error("Received unhandled error. " + message);
        }

    }
}
