namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Raised when a site's control channel is lost.
    /// </summary>
    public delegate void ControlChannelErrorReceivedDelegate(string siteId);
}
