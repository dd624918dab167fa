using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Extensions;
using Shared.Openssl;

namespace Shared.Vpn
{
    /// <summary>
    /// Turns what a site's tunnel reports into the site's entry of the status report.
    /// </summary>
    public static class SiteConfigToDeploy
    {
        public static IDictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gwid, string gwhost, string gwip,
            TunSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus
                {
                    // The form SiteStatus.SiteState reads.
                    Status = status.ToString().ToKebabCase(),
                    GatewayName = gwid,
                    Host = gwhost,
                    Ip = gwip,
                    ErrorCode = (int)error,
                    ProtocolVersion = protocolVersion
                }
            };
        }
    }
}
