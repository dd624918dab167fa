/*
 * Implements the tunnel device by running a local proxy through a native SDP proxy library, rather
 * than by writing packets, which WritePacket ignores. Deploy parses the deployment JSON, tears
 * down any earlier deployment through Logout, and then Redeploy connects each site on its own
 * background thread. ConnectSite registers each connected site as a gateway in the native proxy
 * with its routes and DNS settings, while one background thread runs the proxy loop. Static
 * callbacks turn GCHandles from native code back into the site or device they belong to. Site
 * statuses, the connected-site map and native calls each have their own lock, and a redeploy flag
 * stops Restart from overlapping a deployment.
 */
using Newtonsoft.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Debug;
using Shared.Openssl;
using Json = Shared.Utility.Json;
using Shared.Vpn;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Shared.Proxy
{
    public class ProxyTunDevice : ITunDevice
    {
        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        private VpnDeployment _vpnDeployment = null;
        private readonly Sites _sites = new Sites();
        /// <summary>
        /// Holds only sites whose Connect succeeded, keyed by site name; ConnectSite fills it and
        /// Logout empties it.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        /// <summary>
        /// Guarded by _redeployLock; while true, Restart returns at once.
        /// </summary>
        private bool _redeploying = false;
        /// <summary>
        /// Static because the static PAC callback receives no instance argument, so it reads the
        /// configuration set by the most recently constructed device.
        /// </summary>
        private static IProxyAutoConfig _proxyAutoConfig;
        private string _jsonDeployment = null;
        private string _p12 = null;
        private string _ca = null;
        private string _ip4 = null;
        private string _ip6 = null;
        private readonly object _redeployLock = new object();
        /// <summary>
        /// Serializes calls into the native proxy, which come from several site connection threads
        /// at once.
        /// </summary>
        private readonly object _proxyLibLock = new object();
        private readonly IntPtr _proxyPtr = IntPtr.Zero;
        private string _proxyListenIp;
        private string _proxyListenPort;
        private Thread _sdpProxyThread = null;
        /// <summary>
        /// True from Redeploy's start of the loop thread until sdp_proxy_run returns; Logout checks
        /// it before stopping the loop.
        /// </summary>
        private bool _proxyRunning = false;

        public ProxyTunDevice(IProxyAutoConfig proxyAutoConfig = null, string listenIp = "127.0.0.1", string listenPort = "1080")
        {
            _proxyListenIp = listenIp;
            _proxyListenPort = listenPort;

            // The handle lets the static ProxyError callback recover this instance from the native
            // pointer.
            GCHandle gch = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_ip(_proxyPtr, _proxyListenIp);
            SdpProxyWrapper.sdp_proxy_set_port(_proxyPtr, _proxyListenPort);
            // The native library gets the current log level as an int; ProxyLog casts levels back
            // to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(gch));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);

            _proxyRunning = false;

            // With no configuration given, a NullProxyAutoConfig receives the PAC updates.
            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        }

        /// <summary>
        /// First IPv6 address found among the deployed sites; null before a deployment and after
        /// Logout.
        /// </summary>
        public string Ip6
        {
            get
            {
                return _ip6;
            }
        }

        /// <summary>
        /// First IPv4 address found among the deployed sites; null before a deployment and after
        /// Logout.
        /// </summary>
        public string Ip4
        {
            get
            {
                return _ip4;
            }
        }

        /// <summary>
        /// Delegates handed to native code are kept in static readonly fields so they stay
        /// reachable, and are not collected, while the library can still call them.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(VpnProxySiteHandlerControlPacket);
        /// <summary>
        /// param is the GCHandle that ConnectSite passed, so its target is the VpnProxySite for
        /// this gateway; the native buffer is copied into a managed array before the site handles
        /// it.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            GCHandle gch = GCHandle.FromIntPtr(param);
            VpnProxySite siteProxy = (VpnProxySite)gch.Target;
            Log.Info(string.Format("Vpn Control Packet Received on site: '{0}' ... Total Bytes: {1}", siteProxy.Name, len));
            byte[] packet = new byte[len];
            Marshal.Copy(buf, packet, 0, len);
            siteProxy.HandleControlPacket(packet, len);
        }

        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(VpnProxySiteClose);
        /// <summary>
        /// Receives the same GCHandle as the control callback; a zero pointer means no site is
        /// attached, and the close is ignored.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                GCHandle gch = GCHandle.FromIntPtr(param);
                VpnProxySite siteProxy = (VpnProxySite)gch.Target;
                Log.Info(string.Format("Vpn Site {0} Closed: Unregistering from SdpProxy", id));

                // Set to close all site tunnels and reconnect
                siteProxy.CloseTunnel(true);
            }
        }

        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyLog);
        /// <summary>
        /// Any level outside the LogLevel cases is still logged, as a warning naming the level
        /// invalid.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug("[SDP_PROXY] - " + message);
                    break;
                case LogLevel.Dump:
                    Log.Dump("[SDP_PROXY] - " + message);
                    break;
                case LogLevel.Error:
                    Log.Error("[SDP_PROXY] - " + message);
                    break;
                case LogLevel.Fatal:
                    Log.Fatal("[SDP_PROXY] - " + message);
                    break;
                case LogLevel.Info:
                    Log.Info("[SDP_PROXY] - " + message);
                    break;
                case LogLevel.Trace:
                    Log.Trace("[SDP_PROXY] - " + message);
                    break;
                case LogLevel.Warn:
                    Log.Warn("[SDP_PROXY] - " + message);
                    break;
                default:
                    Log.Warn("[SDP_PROXY] - Invalid Log Level. Message: " + message);
                    break;
            }
        }

        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyError);
        /// <summary>
        /// A proxy error logs out completely, undeploying every site, through the instance that the
        /// constructor's GCHandle points to.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error("Error in proxy: " + message + " - Login Out.");

            if (param != IntPtr.Zero)
            {
                GCHandle gch = GCHandle.FromIntPtr(param);
                ProxyTunDevice proxyTunDevice = (ProxyTunDevice)gch.Target;
                proxyTunDevice.Logout(true);
            }
        }

        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyPacUpdated);
        /// <summary>
        /// An empty or null URL clears the system PAC setting; Logout uses this by passing "".
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (string.IsNullOrEmpty(pacurl))
            {
                _proxyAutoConfig.ClearProxyAutoConfig();
            }
            else
            {
                _proxyAutoConfig.SetProxyAutoConfigUrl(pacurl);
            }
        }

        /// <summary>
        /// Packets are not written here; traffic reaches the sites through the proxy, and the call
        /// always reports success.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info($"WritePacket: Do Nothing");
            return true;
        }

        /// <summary>
        /// Status updates that arrive with no deployment are dropped. One call can yield several
        /// entries, which are merged into _sites by key.
        /// </summary>
        public void SetSiteStatus(string site, string gwid, string gwhost, string gwip, TunSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            if (_vpnDeployment == null)
                return;

            Log.Info(string.Format("Update Site Status '{0}' - Status: {1}", site, status));
            lock (_sites)
            {
                var statuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gwid, gwhost, gwip, status, error, protocolVersion);
                foreach (var item in statuses)
                {
                    _sites.Statuses[item.Key] = item.Value;
                }
                // The event is raised while _sites is locked, so handlers run under that lock.
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            if (deploymentJson == null || p12 == null || ca == null)
            {
                // The certificate is logged only as "*" when present, never in clear text.
                Log.Warn($"Got bad deployment {deploymentJson} {(p12 == null ? "" : "*")} {ca}");
                return;
            }

            // The cheap string comparison comes first, so an identical deployment skips parsing.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return; // already deployed 
            }

            var vpnDeployment = Json.Serializer.ToObject<VpnDeployment>(deploymentJson);
            // A deployment that differs as text but compares equal once parsed, with the same
            // certificate and CA, is also treated as unchanged. The stored JSON is then left as it was.
            if (vpnDeployment.Equals(_vpnDeployment) && p12 == _p12 && ca == _ca)
            {
                return;
            }

            // Setting the flag first makes a Restart that arrives during this redeploy return
            // without acting.
            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                // The full Logout stops the proxy loop and releases every site of the previous
                // deployment before the new values are stored.
                Logout();

                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = vpnDeployment;
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(TunDriverControlChannelMessageContract contract)
        {
            string ctrlData = Json.Serializer.ToJson(contract);
            // Only the log copy is masked, e.g. "claimsToken":"abc" becomes "claimsToken":"*"; the
            // message sent to the site is serialized separately from contract.Message.
            string masked = Regex.Replace(ctrlData, "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            bool sent = false;
            lock (_vpnProxySites)
            {
                // A site that has not finished connecting has no entry, because only ConnectSite
                // adds entries to _vpnProxySites; the send then fails and the error is raised.
                if (_vpnProxySites.TryGetValue(contract.SiteId, out VpnProxySite vpnSiteTun))
                {
                    Log.Info($"SendToServer / {vpnSiteTun.Name} : {masked}");
                    // A false return from the site counts as a failed send, like a missing site.
                    sent = vpnSiteTun.SendTo(Json.Serializer.ToJson(contract.Message));
                }
            }
            if (!sent)
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }

        /// <summary>
        /// Carries a control-channel reply from a site; the JSON is parsed without a target type
        /// and handed on as a dynamic object.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Info($"SendTo reply {msg}");

            dynamic parsed = JsonConvert.DeserializeObject(msg);
            OnControlChannelMessageReceived?.Invoke(site, parsed);
        }

        /// <summary>
        /// Reconnects the current deployment on a new thread and returns at once. Logout(false)
        /// leaves the deployment, certificates and site statuses in place, and Redeploy(false)
        /// reuses the existing status entries.
        /// </summary>
        public void Restart()
        {
            Log.Info($"Restart");

            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }

            Thread thread = new Thread(() =>
            {
                try
                {
                    Logout(false);
                    // Waits one second between the logout and the reconnect.
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });

            thread.Start();
        }

        /// <summary>
        /// With undeploy false, or with nothing deployed, only the start and end are logged.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            if (undeploy && _vpnDeployment != null)
            {
                // The loop is stopped first and joined, so sdp_proxy_run has returned before any
                // gateway is deleted.
                if (_proxyRunning && _proxyPtr != IntPtr.Zero && _sdpProxyThread.IsAlive)
                {
                    Log.Info("Stopping SdpProxy Loop Thread.");
                    SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                    Log.Info("Waiting for SdpProxy loop thread to stop.");
                    _sdpProxyThread.Join();
                    _sdpProxyThread = null;
                    _proxyRunning = false;
                    Log.Info("SdpProxy loop thread stopped. Continuing with logout");

                    // Clear PAC
                    ProxyPacUpdated(""); 
                }

                // The deployment is kept in a local because the field is cleared before its sites
                // are walked.
                VpnDeployment vpnDeployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;

                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    // Only sites named in the old deployment that also connected are logged out,
                    // closed and removed from the native proxy.
                    foreach (VpnSite site in vpnDeployment?.Sites ?? new List<VpnSite>())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            VpnProxySite vpnSiteTun = _vpnProxySites[site.Name];
                            if (vpnSiteTun != null)
                            {
                                vpnSiteTun.Logout();
                                vpnSiteTun.CloseTunnel();
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, vpnSiteTun.ProxySiteId);
                            }
                        }
                    }
                }
                // Listeners get one last event with every site disconnected, carrying null
                // addresses since _ip4 and _ip6 are already cleared, before the statuses are
                // removed.
                MarkAllSitesDown();
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                }
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Keeps each status entry and resets it to disconnected with no host, IP or error.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var pair in _sites.Statuses)
                {
                    pair.Value.Host = null;
                    pair.Value.Ip = null;
                    pair.Value.Status = "disconnected";
                    pair.Value.ErrorCode = 0;
                }

                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        #region Connect

        /// <summary>
        /// newSites true rebuilds the status table with one empty entry per deployed site; Restart
        /// passes false to keep the existing entries.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            Log.Info($"Redeploy {newSites}");

            if (_vpnDeployment == null)
            {
                Log.Warn($"Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (VpnSite vpnSite in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[vpnSite.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string ip4 = null;
            string ip6 = null;
            foreach (VpnSite site in _vpnDeployment.Sites)
            {
                if (ip4 == null)
                    ip4 = site.Ip4;
                if (ip6 == null)
                    ip6 = site.Ip6;

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                VpnProxySite siteProxy = new VpnProxySite(site);
                // Each site connects on its own background thread, started 500 ms after the one
                // before, so Redeploy does not wait for connections to finish.
                Thread siteThread = new Thread(() => ConnectSite(siteProxy)){ IsBackground = true };
                siteThread.Start();
                Thread.Sleep(500);
                _ip4 = ip4;
                _ip6 = ip6;
            }

            // A single loop thread serves all sites; it is started only when none is running.
            if (!_proxyRunning)
            {
                Log.Info("Running EvsaTix Sdp Proxy");
                _proxyRunning = true;
                _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
                _sdpProxyThread.Start();
            }
        }

        private void ConnectSite(VpnProxySite site)
        {
            // A site that fails to connect is neither registered nor given routes, and
            // SendToServer to it raises the control channel error.
            if (site.Connect(_p12, _ca, this))
            {
                lock (_vpnProxySites)
                {
                    _vpnProxySites[site.Name] = site;
                }

                Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                // One handle serves as both the control and the close callback argument, so both
                // callbacks reach this site.
                GCHandle gch = GCHandle.Alloc(site);
                lock (_proxyLibLock)
                {
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name, site.Ip4, site.Ip6,
                        site.TunnelContext, vpnCtrlCallback, GCHandle.ToIntPtr(gch), vpnCloseCallback, GCHandle.ToIntPtr(gch));
                    Log.Info(string.Format("Site registered in SdpProxy - Id: {0}", site.ProxySiteId));
                }

                Log.Info("Registering routes for " + site.Name);
                foreach (string route in site.Routes)
                {
                    var ipPrefix = route.Split('/');
                    if ((ipPrefix[0].IndexOf(':') < 0 && site.Ip4 != null) || (ipPrefix[0].IndexOf(':') >= 0 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);

                        Log.Info("Site '" + site.Name + "' Static route: " + route);
                    }
                }
                foreach (string route in site.DynamicRoutes)
                {
                    var ipPrefix = route.Split('/');
                    if ((ipPrefix[0].IndexOf(':') < 0 && site.Ip4 != null) || (ipPrefix[0].IndexOf(':') >= 0 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, route);
                        Log.Info("Site '" + site.Name + "' Dynamic route: " + route);
                    }
                }

                if (site.Ip4 != null)
                {
                    Log.Info("Allocated IP4: " + site.Ip4 + " IP6: " + site.Ip6);
                }

                bool addedDnsServer = false;
                // Only IPv4 DNS servers are added, and only for sites with an IPv4 address; each
                // connected site adds the deployment's list again.
                foreach (string dnsServer in _vpnDeployment?.DnsServers ?? new List<string>())
                {
                    if (dnsServer.IndexOf(':') < 0 && site.Ip4 != null)
                    {
                        lock (_proxyLibLock)
                        {
                            SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                        }
                        Log.Info("DNS Server: " + dnsServer);
                        addedDnsServer = true;
                    }
                }
                // Search domains are set only when this site added at least one DNS server; names
                // starting with "dns.server" are skipped.
                if (addedDnsServer)
                {
                    foreach (string searchDomain in _vpnDeployment?.SearchDomains ?? new List<string>())
                    {
                        if (!searchDomain.StartsWith("dns.server"))
                        {
                            lock (_proxyLibLock)
                            {
                                SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, searchDomain);
                            }
                            Log.Info("DNS domain: " + searchDomain);
                        }
                    }
                }
            }
        }
        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                string[] ipPrefix = route.Split('/');

                Log.Info(string.Format("Adding route {0} throw site {1}", route, siteId));
                lock (_proxyLibLock)
                {
                    SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, ipPrefix[0], ipPrefix[1], siteId);
                }
            }
        }

        /// <summary>
        /// Takes the same prefix/length form as AddSiteRoute, and fails the same way when the route
        /// has no '/'.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var ipPrefix = route.Split('/');
                
                Log.Info(string.Format("Removing route {0} from site {1}", route, siteId));

                lock (_proxyLibLock)
                {
                    SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, ipPrefix[0], ipPrefix[1], siteId);
                }
            }
        }

        private void SdpProxyLoop()
        {
            Log.Info("Starting Sdp Proxy Loop.");
            // Redeploy sets the flag before it starts this thread, so a deployment that follows at
            // once sees the loop running. It is reset when sdp_proxy_run returns, whether the run
            // stopped normally or failed.
            _proxyRunning = true;

            // sdp_proxy_run occupies this thread until it returns, which Logout brings about
            // through sdp_proxy_stop and then waits for with Join.
            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                Log.Error("Error when running SdpProxy.");
            }
            Log.Info("Exiting Sdp Proxy Loop.");
            _proxyRunning = false;
        }

        #endregion
    }
}
