namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Where a site's tunnel stands: Connected once the tunnel to a gateway is open, Up once the
    /// gateway has also taken the login.
    /// </summary>
    public enum SiteState
    {
        NotInitialized,
        Disconnected,
        Connected,
        Up
    }
}
