/*
 * Builds pipe service listeners from settings fixed at construction. Each new listener is
 * registered with the claims handler, so that handler follows the stream-open events of the most
 * recently created listener only.
 */
using Torlavio.Stratus.WindowsClient.Plap.Configuration;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Windows.Shared.Pipe;

namespace Torlavio.Stratus.WindowsClient.Plap.Factory
{
    public class PlapPipeServiceListenerFactory : IServiceListenerFactory
    {
        private readonly string _pipeServerName;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;
        private readonly PlapUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly string _debugName;
        private readonly bool _useLimitedRpc;

        public PlapPipeServiceListenerFactory(string pipeServerName,
            bool quitOnConnectionLost, ActionCenter actionCenter,
            PlapUntrustedClaimsHandler untrustedClaimsHandler,
            string debugName = "plapPipeServiceListener",
            bool useLimitedRpc = false)
        {
            _pipeServerName = pipeServerName;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _debugName = debugName;
            _useLimitedRpc = useLimitedRpc;
        }

        public IServiceListener CreateServiceListener()
        {
            // Passing null means no allowed user is handed to the listener.
            return CreateServiceListener(null);
        }

        public IServiceListener CreateServiceListener(string allowedUser)
        {
            var res = new PipeServiceListener(
                _actionCenter, _pipeServerName, _quitOnConnectionLost,
                _debugName, _useLimitedRpc, allowedUser);

            // Registration replaces the previously registered listener in the claims handler, so
            // only this newest listener can trigger claims-token renewal.
            _untrustedClaimsHandler.AddStreamListener(res);

            return res;
        }
    }
}
