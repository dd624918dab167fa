using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The site configuration to deploy to the tunnel service and the site statuses it reports
    /// back.
    /// </summary>
    public interface ISiteStatusProvider
    {
        /// <summary>
        /// Raised whenever SiteConfig is assigned.
        /// </summary>
        event SiteConfigUpdated OnSiteConfigUpdated;

        /// <summary>
        /// Raised with the site name when a site that had been up loses its tunnel.
        /// </summary>
        event VpndDisconnectedDelegate OnVpndDisconnected;

        /// <summary>
        /// Raised with the site name when a site's tunnel first comes up.
        /// </summary>
        event VpndConnectedDelegate OnVpndConnected;

        /// <summary>
        /// Raised when the controller turns FIPS mode on.
        /// </summary>
        event FipsEnabledUpdated OnFipsEnabledUpdated;

        bool FipsEnabled { get; }

        /// <summary>
        /// Null until the first configuration is built.
        /// </summary>
        SiteConfig SiteConfig { get; }

        /// <summary>
        /// Assigning a new report compares it with the previous one and raises the events.
        /// </summary>
        Sites Sites { get; set; }

        /// <summary>
        /// True while a new configuration waits to be deployed; certificate renewals wait for it.
        /// </summary>
        bool HasChangesToDeploy { set; }

        /// <summary>
        /// Queues a gateway that the tunnel service should stop using.
        /// </summary>
        void AddDisconnectedSites(DisconnectedGateway disconnectedGateway);

        /// <summary>
        /// Returns the queued gateways and empties the queue.
        /// </summary>
        List<DisconnectedGateway> PopDisconnectedSites();

        /// <summary>
        /// True while the claims token has expired and only the user can sign in again.
        /// </summary>
        bool WaitForTokenReAuthentication();
    }
}
