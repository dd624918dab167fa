using System;
using Shared.Base.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Keeps the tunnel service connected and its configuration in step, one pass per Process.
    /// </summary>
    public interface ITunDriverLogic : IDisposable
    {
        event OnTunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;

        LogicStatus Status { get; }
        LiveTunServiceContract TunSettings { get; }

        void Process(Time currentTime);

        /// <summary>
        /// Makes the next pass withdraw and deploy the configuration again.
        /// </summary>
        void ReinitializeConnections();
    }
}
