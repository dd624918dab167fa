// STAND-IN for the native TLS/VPN tunnel that proxy mode opens to each site's gateway (its
// tunnel context is handed to the native sdp_proxy). Neither exists on this platform, and nothing
// starts proxy mode: Connect reports the site disconnected and opens nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Vpn
{
    public class VpnProxySite
    {
        private readonly VpnSite _site;
        private ITunDevice _device;

        public VpnProxySite(VpnSite site)
        {
            _site = site;
        }

        public string Name => _site.Name;

        public string Ip4 => _site.Ip4;

        public string Ip6 => _site.Ip6;

        public IEnumerable<string> Routes => _site.Routes ?? Enumerable.Empty<string>();

        /// <summary>
        /// Routes the gateway grants by entitlement; none without a tunnel.
        /// </summary>
        public IEnumerable<string> DynamicRoutes => Enumerable.Empty<string>();

        public long ProxySiteId { get; set; }

        public IntPtr TunnelContext => IntPtr.Zero;

        public bool Connect(string p12, string ca, ITunDevice device)
        {
            _device = device;
            Log.Warn($"No VPN tunnel to site '{Name}' on this platform");
            device.SetSiteStatus(Name, null, null, null, TunSiteStatus.Disconnected, 0, 0);
            return false;
        }

        /// <summary>
        /// A control packet is the gateway's JSON text; it goes on to the device.
        /// </summary>
        public void HandleControlPacket(byte[] data, int len)
        {
            _device?.SendTo(Name, Encoding.UTF8.GetString(data, 0, len));
        }

        public bool SendTo(string json)
        {
            return false;
        }

        public void CloseTunnel(bool reconnect = false)
        {
        }

        public void Logout()
        {
        }
    }
}
