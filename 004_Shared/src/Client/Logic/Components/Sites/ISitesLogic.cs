using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Sites
{
    /// <summary>
    /// Keeps the gateway connections in step with the sites the tunnel service reports.
    /// </summary>
    public interface ISitesLogic : IDisposable
    {
        LogicStatus Status { get; }

        /// <summary>
        /// One service per site; a site counts as connected only while the tunnel service is.
        /// </summary>
        List<VpnService> GetServices(bool tunConnected);

        void SynchronizeSites(Types.Sites sites, Time currentTime);
    }
}
