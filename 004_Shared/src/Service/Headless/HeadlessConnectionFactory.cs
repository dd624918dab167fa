/*
 * Builds a new headless JSON-RPC service for each connection. Every service shares the one parser
 * and the one UI handler, so configuration and login state are common to all clients.
 */
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless
{
    public class HeadlessConnectionFactory: IJsonRpcServiceOnConnectionFactory
    {
        private readonly ConfigureParser _configureParser;
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
            _configureParser = configureParser;
            _serviceUiHandler = serviceUiHandler;
        }

        public IJsonRpcService CreateService()
        {
            // A fresh service is made on each call, and this factory keeps no state of its own.
            return new HeadlessJsonRpcService(_configureParser, _serviceUiHandler);
        }
    }
}
