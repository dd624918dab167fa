/*
 * Drives the connection to the TUN driver from a periodic Process call and applies site
 * configuration, FIPS mode and log level to it. Handlers for driver, provider and log events only
 * set flags or copy data. The driver calls themselves happen in ProcessInternal, which runs only
 * when the reconnect timeout reports expiry. A pass that throws leaves the timeout armed, so the
 * next attempt waits. A successful pass sets it inactive again. IO and RPC failures are logged,
 * while format and not-implemented errors propagate as ApiVersionIncompatibleException.
 */
using System;
using System.IO;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.Rpc;
using Shared.Debug;

namespace Shared.Client.Logic.Components.TunDriver
{
    public class TunDriverLogic : ITunDriverLogic
    {
        private readonly ITunDriver _tunDriver;
        private readonly Timeout _tunDriverReconnectTimeout;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;

        private bool _fipsNeedsUpdate;
        private bool _reinitializeConnections;
        private bool _trySetLogLevel;
        private bool _canUnDeploy;
        
        public event OnTunDriverSettingsChangedDelegate OnTunDriverSettingsChanged;

        public LogicStatus Status { get; private set; }
        public LiveTunServiceContract TunSettings { get; } = new LiveTunServiceContract();

        public TunDriverLogic(ITunDriver tunDriver, Timeout reconnectTimeout, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider) {
            Status = LogicStatus.Working;

            _tunDriver = tunDriver;
            _tunDriverReconnectTimeout = reconnectTimeout;
            // Process attempts work only when HasTimedOut reports true, so this initial behavior
            // decides whether the first call tries to connect.
            _tunDriverReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _tunDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _tunDriver.OnError += HandleError;
            _tunDriver.OnConnectionChanged += TunDriverOnConnectionChanged;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
            _siteStatusProvider.OnFipsEnabledUpdated += HandleOnFipsEnabledUpdated;
            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        
        public void Dispose() {
            _tunDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _tunDriver.OnError -= HandleError;
            _tunDriver.OnConnectionChanged -= TunDriverOnConnectionChanged;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            _siteStatusProvider.OnFipsEnabledUpdated -= HandleOnFipsEnabledUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info("Closing connection to TUN driver.");
            _tunDriver.Dispose();
        }

        public void Process(Time currentTime) {
            // Status is reset on every call. It stays Working when the timeout has not expired,
            // when a pass fails, or when the driver remains out of sync.
            Status = LogicStatus.Working;

            if (!_tunDriverReconnectTimeout.HasTimedOut(currentTime)) return;
            
            try {
                // The timeout is armed before the attempt, so an exception leaves it armed and the
                // next try waits out the timeout. Success clears it just below.
                _tunDriverReconnectTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);

                if (ProcessInternal()) {
                    _tunDriverReconnectTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                    // An out-of-sync driver keeps Status Working even after a successful pass. The
                    // inactive timeout lets the next tick try again.
                    if (!_tunDriver.OutOfSync) {
                        Status = LogicStatus.Idle;
                    }
                }
            } catch (IOException io) {
                Log.Error("Connection to TUN driver has failed. Reason: " + io.Message);
            } catch (RpcException rpcException) {
                Log.Error($"Unexpected RPC error received by TUN driver. Error: {rpcException.RpcError}");
            } catch (FormatException e) {
                // Unlike IO and RPC errors, these escape Process as an incompatible API version.
                throw new ApiVersionIncompatibleException(e.Message, e);
            } catch (NotImplementedException e) {
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
        }

        private bool ProcessInternal() {
            // After every new connection, the log level is resent and FIPS is flagged if enabled,
            // so both are applied again on the new connection.
            if (!_tunDriver.Connected) {
                Log.Info("Connecting to TUN driver.");
                _tunDriver.Connect();

                _trySetLogLevel = true;
                
                if (_siteStatusProvider.FipsEnabled) {
                    _fipsNeedsUpdate = true;
                }
            }

            // FIPS is only ever enabled here. If the flag is set while FIPS is disabled, it stays
            // set until FIPS becomes enabled.
            if (_fipsNeedsUpdate && _siteStatusProvider.FipsEnabled) {
                Log.Info("Enabling FIPS.");
                _tunDriver.EnableFIPSMode();
                _fipsNeedsUpdate = false;
            }

            if (_trySetLogLevel) {
                Log.Info($"Setting log level of TUN driver to {Log.Level}.");
                _tunDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }
            
            // UnDeploy runs once per re-authentication wait. For example, passes that are not
            // waiting, then waiting, then waiting call UnDeploy only on the second pass. A wait
            // that begins on the very first pass does not undeploy, because _canUnDeploy starts
            // false.
            if (_siteStatusProvider.WaitForTokenReAuthentication()) {
                if (_canUnDeploy) {
                    Log.Info("Undeploying - waiting for user to re-authenticate");
                    _tunDriver.UnDeploy();
                }

                _canUnDeploy = false;
            } else {
                _canUnDeploy = true;

                if (_tunDriver.Connected && _siteStatusProvider.SiteConfig != null) {
                    // A requested reinitialization undeploys first, and the synchronization that
                    // follows deploys the configuration again. The request is consumed only when a
                    // connection and a configuration are present.
                    if (_reinitializeConnections) {
                        Log.Info("Undeploying tun-service configuration to reinitialize connections.");
                        _tunDriver.UnDeploy();
                        _reinitializeConnections = false;
                    }

                    _tunDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);

                    // Pending changes are marked deployed only once the driver reports that it is
                    // in sync.
                    if (!_tunDriver.OutOfSync) {
                        _siteStatusProvider.HasChangesToDeploy = false;
                    }
                }
            }

            // Disconnected sites are reported on every successful pass, including passes made
            // while waiting for re-authentication.
            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0) {
                _tunDriver.GatewayDisconnected(disconnectedSites);
            }

            // Failures surface only as exceptions, so a pass that returns always returns true.
            return true;
        }

        private void HandleError(TunDriverError code, string message) {
            Log.Warn($"TUN driver returned error '{code}'. Message: {message}");

            // The three certificate errors force a VPN certificate renewal, and any other code is
            // only logged.
            if (code == TunDriverError.BadCertificate ||
                code == TunDriverError.CertificateExpired ||
                code == TunDriverError.CertificateRevoked) {
                Log.Info($"TUN driver rejected the VPN certificate with '{message}'. Will renew it.");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        /// <summary>
        /// Copies the tunnel addresses into TunSettings and hands the sites to the provider. It
        /// does not raise OnTunDriverSettingsChanged, which only a connection change does.
        /// </summary>
        private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string tunIp4, string tunIp6) {
            TunSettings.TunIp4 = tunIp4;
            TunSettings.TunIp6 = tunIp6;

            var sitePairs = string.Join(";", sites.Statuses);
            Log.Debug("[HandleOnSiteStatusesChanged] " + sitePairs);

            _siteStatusProvider.Sites = sites;
        }

        private void HandleOnFipsEnabledUpdated() {
            _fipsNeedsUpdate = true;
        }

        private void HandleOnSiteConfigUpdated(Sites.Types.SiteConfig siteConfig) {
            // A new site config marks the component Working until a later Process pass completes
            // and the driver reports in sync.
            Status = LogicStatus.Working;
        }

        private void TunDriverOnConnectionChanged(bool connected) {
            TunSettings.Connected = connected;
            OnTunDriverSettingsChanged?.Invoke(TunSettings);
        }

        private void HandleLogLevelChanged(LogLevel logLevel) {
            _trySetLogLevel = true;
        }

        /// <summary>
        /// Takes effect on the next pass that is not waiting for re-authentication and has a
        /// connection and a site config.
        /// </summary>
        public void ReinitializeConnections() {
            _reinitializeConnections = true;
        }
    }
}
