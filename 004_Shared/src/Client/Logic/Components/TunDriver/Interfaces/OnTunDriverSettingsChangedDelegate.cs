using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Raised with the tunnel service's connection state and tunnel addresses.
    /// </summary>
    public delegate void OnTunDriverSettingsChangedDelegate(LiveTunServiceContract settings);
}
