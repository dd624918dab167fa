using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// Raised with the new site configuration.
    /// </summary>
    public delegate void SiteConfigUpdated(SiteConfig siteConfig);
}
