/*
 * Tracks one site and owns at most one gateway logic for it. The owner assigns SiteStatus and then
 * calls Process on each tick. Process asks the factory for a new gateway logic when the site is Up
 * or Connected and either none exists or the reported gateway name differs, then passes the tick
 * to it. Status stays Working until the site is Up and its gateway logic reports Idle, and CleanUp
 * releases the gateway logic.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Vpn;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    public class SiteLogic
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private IGatewayLogic _gatewayLogic;

        public LogicStatus Status {
            get {
                // SiteStatus must be assigned before this is read, because it is dereferenced
                // here. A missing gateway logic counts as Working, so a site that is Up with no
                // gateway yet is Working, and only Up plus an Idle gateway gives Idle.
                if (SiteStatus.SiteState != Sites.Types.SiteState.Up || (_gatewayLogic?.Status ?? LogicStatus.Working) == LogicStatus.Working) {
                    return LogicStatus.Working;
                }

                return LogicStatus.Idle;
            }
        }
        
        public string SiteId { get; }

        public SiteStatus SiteStatus { get; set; }

        public string ConnectedGateway => _gatewayLogic?.GatewayName;

        public SiteLogic(string siteId, IGatewayLogicFactory gatewayLogicFactory) {
            SiteId = siteId;
            _gatewayLogicFactory = gatewayLogicFactory;
        }
        
        public void Dispose() {
            CleanUp();
        }

        public void CleanUp() {
            if (_gatewayLogic != null) {
                Log.Debug($"Disposing gatewayLogic with id '{_gatewayLogic.GatewayName}'");
                _gatewayLogic.Dispose();
                _gatewayLogic = null;
            }
        }

        public void Process(Time currentTime) {
            // Connected also counts, so a gateway is created before the site is fully Up. A change
            // of GatewayName replaces the current gateway logic even when one exists.
            if ((SiteStatus.SiteState == Sites.Types.SiteState.Up || SiteStatus.SiteState == Sites.Types.SiteState.Connected) &&
                (_gatewayLogic == null || SiteStatus.GatewayName != _gatewayLogic.GatewayName)) {
                Log.Debug($"Connecting to gateway with id '{SiteStatus.GatewayName}'");
                ConnectGateway(SiteStatus.GatewayName, SiteStatus.ProtocolVersion);
            }

            _gatewayLogic?.Process(currentTime);
        }

        private void ConnectGateway(string gatewayId, int protocolVersion) {
            // The old gateway logic is disposed before the replacement is built, so a site never
            // holds two at once.
            _gatewayLogic?.Dispose();
            _gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(protocolVersion, SiteId, gatewayId);
        }
    }
}
