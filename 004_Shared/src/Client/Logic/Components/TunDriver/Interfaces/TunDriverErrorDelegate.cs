using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Raised when the tunnel service reports an error.
    /// </summary>
    public delegate void TunDriverErrorDelegate(TunDriverError code, string message);
}
