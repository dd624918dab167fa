using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// The tunnel service as the logic sees it. Calls throw IOException or RpcException when the
    /// service cannot be reached or fails, and TunDriverMalfunctionException when it refuses.
    /// Dispose closes the connection; Connect opens a new one.
    /// </summary>
    public interface ITunDriver : ITunDriverControlChannelCommunication, IDisposable
    {
        /// <summary>
        /// Raised with a new Sites instance for each status report.
        /// </summary>
        event SiteStatusChangedDelegate OnSiteStatusChanged;

        event TunDriverErrorDelegate OnError;

        /// <summary>
        /// Raised on every change of Connected.
        /// </summary>
        event TunDriverConnectionChangedDelegate OnConnectionChanged;

        bool Connected { get; }

        /// <summary>
        /// True while the service has not yet reported the status of the last deployed
        /// configuration.
        /// </summary>
        bool OutOfSync { get; }

        void Connect();

        void EnableFIPSMode();

        void SetLogLevel(LogLevel logLevel);

        /// <summary>
        /// Withdraws the deployed configuration.
        /// </summary>
        void UnDeploy();

        /// <summary>
        /// Deploys the configuration unless it is the one deployed already.
        /// </summary>
        void SynchronizeSiteConfig(SiteConfig siteConfig);

        /// <summary>
        /// Tells the service to stop using these gateways, so it can choose others.
        /// </summary>
        void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways);
    }
}
