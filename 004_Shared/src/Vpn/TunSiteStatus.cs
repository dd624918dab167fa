namespace Shared.Vpn
{
    /// <summary>
    /// Where a site's tunnel stands, as the tunnel reports it; the same states as SiteState.
    /// </summary>
    public enum TunSiteStatus
    {
        NotInitialized,
        Disconnected,
        Connected,
        Up
    }
}
