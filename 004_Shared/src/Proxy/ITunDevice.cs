using Shared.Client.Logic.Components.Sites.Types;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Proxy
{
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);

    public delegate void OnProxyControlChannelMessageReceivedDelegate(string site, object message);

    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// The service-side device that a site's tunnel reports back to: its status, and the
    /// control-channel messages its gateway sends.
    /// </summary>
    public interface ITunDevice
    {
        void SetSiteStatus(string site, string gwid, string gwhost, string gwip, TunSiteStatus status, SslErrorCode error, int protocolVersion);

        void SendTo(string site, string msg);
    }
}
