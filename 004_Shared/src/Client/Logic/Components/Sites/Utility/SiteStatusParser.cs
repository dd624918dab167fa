using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Sites.Utility
{
    /// <summary>
    /// Reads the "sites" object of the tunnel service's status report, site name to status, into
    /// a new Sites.
    /// </summary>
    public static class SiteStatusParser
    {
        public static Types.Sites ToSites(JObject statuses)
        {
            var sites = new Types.Sites();
            if (statuses == null)
            {
                return sites;
            }

            foreach (var property in statuses.Properties())
            {
                sites.Statuses[property.Name] = property.Value.ToObject<SiteStatus>() ?? new SiteStatus();
            }

            return sites;
        }
    }
}
