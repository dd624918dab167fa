/*
 * Adjusts the gateway logic of one site and gateway in response to site connectivity and control
 * channel closures. The constructor subscribes to the site status provider's VPND connect and
 * disconnect events and to the control channel's closed event. Dispose removes the same three
 * handlers, and callbacks keep arriving until it is called. Site events for other site ids are
 * ignored. A closed channel is mapped by its DisconnectReason to a timeout buffer, a never-timeout
 * behavior, or an entry in the provider's disconnected sites.
 */
using System;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using ControlChannelClosedDelegate = Shared.Client.Logic.Components.ControlChannel.Interfaces.ControlChannelClosedDelegate;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelStatusProvider : IDisposable
    {
        private readonly IGatewayLogic _gatewayLogic;
        private readonly IControlChannelEvents _controlChannelEvents;
        private readonly string _siteId;
        private readonly string _gatewayId;
        private readonly ISiteStatusProvider _siteStatusProvider;

        /// <summary>
        /// Passed to AddTimeoutBuffer for InternalServerError and General closures.
        /// </summary>
        private const int TimeoutOnError = 30;

        public ControlChannelStatusProvider(string siteId, string gatewayId, IGatewayLogic gatewayLogic,
            IControlChannelEvents controlChannelEvents, ISiteStatusProvider siteStatusProvider)
        {
            _siteId = siteId;
            _gatewayId = gatewayId;
            _gatewayLogic = gatewayLogic;
            _controlChannelEvents = controlChannelEvents;
            _siteStatusProvider = siteStatusProvider;

            _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected += HandleSiteConnected;
            controlChannelEvents.OnControlChannelClosed += HandleControlChannelDisconnected;
        }

        public void Dispose()
        {
            _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
            _siteStatusProvider.OnVpndConnected -= HandleSiteConnected;
            _controlChannelEvents.OnControlChannelClosed -= HandleControlChannelDisconnected;
        }

        private void HandleSiteDisconnected(string siteId)
        {
            if (_siteId != siteId)
            {
                return;
            }
            Log.Info($"Site connection lost on '{siteId}'.");
            _gatewayLogic.ForceReconnect();
        }

        private void HandleSiteConnected(string siteId)
        {
            if (_siteId != siteId)
            {
                return;
            }
            Log.Info($"Site connection recovered on '{siteId}'.");
            _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.Inactive);
        }

        private void HandleControlChannelDisconnected(DisconnectReason reason)
        {
            // The three checks are independent. InternalServerError gets the buffer and a
            // disconnected entry, General gets only the buffer, and ApiIncompatible gets
            // never-timeout and a disconnected entry. Any other reason changes nothing.
            if (reason == DisconnectReason.InternalServerError || reason == DisconnectReason.General)
            {
                _gatewayLogic.AddTimeoutBuffer(TimeoutOnError);
            }

            if (reason == DisconnectReason.ApiIncompatible)
            {
                _gatewayLogic.ChangeTimeoutBehavior(Timeout.Behavior.ForceNeverTimeout);
            }

            if (reason == DisconnectReason.ApiIncompatible || reason == DisconnectReason.InternalServerError)
            {
                _siteStatusProvider.AddDisconnectedSites(new Gateway.Types.DisconnectedGateway(_siteId, _gatewayId));
            }
        }
    }
}
