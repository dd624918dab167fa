using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// The status of every deployed site as the tunnel service last reported it, keyed by site
    /// name. Each report is a new instance, so an old one can be compared with the new one.
    /// </summary>
    public class Sites
    {
        public Dictionary<string, SiteStatus> Statuses { get; } = new Dictionary<string, SiteStatus>();
    }
}
