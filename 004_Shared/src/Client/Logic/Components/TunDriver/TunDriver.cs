using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Sites.Utility;
using Shared.Client.Logic.Components.TunDriver.Contracts;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.TunDriver
{
    /// <summary>
    /// The tunnel service on the pipe. The client calls it with JSON-RPC 2.0, named params, and
    /// waits for each answer; an answer of false means the service refuses, which throws
    /// TunDriverMalfunctionException:
    /// <list type="bullet">
    /// <item>set_log_level {level}: the LogLevel name, for example "Debug".</item>
    /// <item>enable_fips, no params.</item>
    /// <item>deploy {id, sites, ca, p12, dns-servers, dns-search-domains, block-local-dns,
    /// ringfence-rules, verify-firewall, verify-routes, controllers}: the SiteConfig JSON plus a new
    /// id, sent only when the configuration changed. The service confirms it with an on_status
    /// carrying that id; until then the driver is OutOfSync.</item>
    /// <item>undeploy, no params: withdraws the configuration. Sent on Dispose as well; the
    /// service also withdraws it when the pipe closes.</item>
    /// <item>gateway_disconnected {gateways: [{id, site-id, gw-id}]}: gateways to stop using.</item>
    /// <item>send_to {id, site-id, message}: a notification carrying a control-channel message to
    /// the site's gateway (TunDriverCommunication).</item>
    /// </list>
    /// The service calls (TunDriverRpcService) on_status {id, sites: site name to SiteStatus,
    /// tun-ip4, tun-ip6}, on_error {code: a TunDriverError, message}, on_send_to {id, site-id,
    /// message}, on_send_to_error {id, site-id} and on_hello, which means it has started afresh:
    /// the configuration, the log level and FIPS mode are then sent again on the next
    /// synchronization.
    /// </summary>
    public class TunDriver : ITunDriver
    {
        private readonly TunDriverCommunication _communication;
        private readonly object _lock = new object();
        private string _deployedConfig;
        private string _pendingDeployId;
        private volatile bool _resendSettings;
        private LogLevel? _logLevel;
        private bool _fipsEnabled;

        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event TunDriverErrorDelegate OnError;
        public event TunDriverConnectionChangedDelegate OnConnectionChanged;

        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived
        {
            add => _communication.OnControlChannelMessageReceived += value;
            remove => _communication.OnControlChannelMessageReceived -= value;
        }

        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived
        {
            add => _communication.OnControlChannelErrorReceived += value;
            remove => _communication.OnControlChannelErrorReceived -= value;
        }

        public TunDriver(TunDriverCommunication communication)
        {
            _communication = communication;
            _communication.OnConnectionChanged += HandleConnectionChanged;
            _communication.RpcService.OnStatus += HandleStatus;
            _communication.RpcService.OnError += (code, message) => OnError?.Invoke(code, message);
            _communication.RpcService.OnHello += HandleHello;
        }

        public bool Connected => _communication.Connected;

        public bool OutOfSync
        {
            get
            {
                lock (_lock)
                {
                    return _pendingDeployId != null;
                }
            }
        }

        public void Connect()
        {
            _communication.Connect();
        }

        public void EnableFIPSMode()
        {
            Request("enable_fips", null);
            _fipsEnabled = true;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Request("set_log_level", new { level = logLevel.ToString() });
            _logLevel = logLevel;
        }

        public void UnDeploy()
        {
            Request("undeploy", null);
            lock (_lock)
            {
                _deployedConfig = null;
                _pendingDeployId = null;
            }
        }

        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            if (_resendSettings)
            {
                _resendSettings = false;
                if (_logLevel.HasValue)
                {
                    SetLogLevel(_logLevel.Value);
                }

                if (_fipsEnabled)
                {
                    EnableFIPSMode();
                }
            }

            var parameters = JObject.FromObject(siteConfig);
            var config = parameters.ToString(Formatting.None);
            var id = Guid.NewGuid().ToString();
            lock (_lock)
            {
                if (config == _deployedConfig)
                {
                    return;
                }

                _deployedConfig = config;
                _pendingDeployId = id;
            }

            parameters["id"] = id;
            Log.Info($"Deploying configuration '{id}' to TUN driver: {siteConfig}");
            try
            {
                Request("deploy", parameters);
            }
            catch
            {
                lock (_lock)
                {
                    _deployedConfig = null;
                }

                throw;
            }
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedGateways)
        {
            Request("gateway_disconnected", new { gateways = disconnectedGateways });
        }

        public void SendControlChannelMessage(TunDriverControlChannelMessageContract message)
        {
            _communication.SendControlChannelMessage(message);
        }

        /// <summary>
        /// Withdraws the configuration and closes the connection; Connect opens a new one.
        /// </summary>
        public void Dispose()
        {
            if (Connected)
            {
                try
                {
                    UnDeploy();
                }
                catch (Exception e)
                {
                    Log.Warn("Undeploying before closing the TUN driver connection failed. " + e.Message);
                }
            }

            _communication.Dispose();
        }

        private void Request(string method, object parameters)
        {
            if (_communication.Request(method, parameters) is false)
            {
                throw new TunDriverMalfunctionException($"TUN driver refused '{method}'.");
            }
        }

        private void HandleStatus(string id, JObject sites, string tunIp4, string tunIp6)
        {
            lock (_lock)
            {
                if (id != null && id == _pendingDeployId)
                {
                    _pendingDeployId = null;
                }
            }

            OnSiteStatusChanged?.Invoke(SiteStatusParser.ToSites(sites), tunIp4, tunIp6);
        }

        private void HandleHello()
        {
            Log.Info("TUN driver has started. Will send the configuration again.");
            lock (_lock)
            {
                _deployedConfig = null;
            }

            _resendSettings = true;
        }

        private void HandleConnectionChanged(bool connected)
        {
            if (!connected)
            {
                lock (_lock)
                {
                    _deployedConfig = null;
                }
            }

            OnConnectionChanged?.Invoke(connected);
        }
    }
}
