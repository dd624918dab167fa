namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Raised when the connection to the tunnel service opens or closes.
    /// </summary>
    public delegate void TunDriverConnectionChangedDelegate(bool connected);
}
