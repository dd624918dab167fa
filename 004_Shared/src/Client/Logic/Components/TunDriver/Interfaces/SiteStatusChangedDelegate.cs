namespace Shared.Client.Logic.Components.TunDriver.Interfaces
{
    /// <summary>
    /// Raised with the tunnel service's status report and the addresses of its tunnel device.
    /// </summary>
    public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string tunIp4, string tunIp6);
}
