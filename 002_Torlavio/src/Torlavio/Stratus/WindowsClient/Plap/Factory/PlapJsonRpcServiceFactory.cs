/*
 * Creates a JSON-RPC service for each PLAP connection. The login handler and configure parser are
 * built once in the constructor and shared, together with the session consumer, by every
 * PlapJsonRpcService it creates.
 */
using System.Diagnostics.CodeAnalysis;
using Torlavio.Stratus.WindowsClient.Plap.RpcService;
using Torlavio.Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Torlavio.Stratus.WindowsClient.Plap.Factory
{
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class PlapJsonRpcServiceFactory : IJsonRpcServiceOnConnectionFactory
    {
        private readonly IPlapSessionConsumer _plapSessionConsumer;
        private readonly PlapLoginHandler _plapLoginHandler;
        private readonly ConfigureParser _configureParser;

        public PlapJsonRpcServiceFactory(
            ActionCenter actionCenter, IConfiguratorManager configurationManager,
            IPlapSessionConsumer plapSessionConsumer
        )
        {
            _plapSessionConsumer = plapSessionConsumer;
            // Both helpers wrap the same configuration manager; the action center goes only to the
            // login handler.
            _configureParser = new ConfigureParser(configurationManager);
            _plapLoginHandler = new PlapLoginHandler(actionCenter, configurationManager);
        }

        /// <summary>
        /// Every call returns a new service that holds the same three shared objects.
        /// </summary>
        public IJsonRpcService CreateService()
        {
            return new PlapJsonRpcService(
                _plapLoginHandler, _configureParser, _plapSessionConsumer);
        }
    }
}
