/*
 * Builds the SiteConfig that is deployed from entitlement tokens, certificates, DNS settings and
 * ringfence rules. It rebuilds it whenever the controller API, token provider or certificate
 * provider raises an update. The Sites setter takes status reports and compares each site's old
 * and new state to raise connected or disconnected events. It also maps TUN driver error codes to
 * follow-up actions: forcing VPN certificate renewal, checking for the next CA certificate, or
 * marking entitlement tokens as expiring. HasChangesToDeploy, set on every rebuild and CA change,
 * holds back the certificate actions. One lock serializes status updates, config rebuilds, the
 * disconnected-gateway list and unsubscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Sites.Utility;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Sites = Shared.Client.Logic.Components.Sites.Types.Sites;

namespace Shared.Client.Logic.Provider
{
	/// <summary>
	/// Class that keeps information on the sites and contains functions to create a site config.
	/// </summary>
	public class SiteStatusProvider : ISiteStatusProvider, IDisposable
	{
		private readonly ICertificateProvider _certificateProvider;
		private readonly ControllerUrl _controllerUrl;
		private readonly IdentityProvider _identityProvider;
		private readonly ITokenProvider _tokenProvider;
		private readonly ControllerApi _controllerApi;
		private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
		/// <summary>
		/// Written only through the SiteConfig property, so each change notifies subscribers.
		/// </summary>
		private SiteConfig _siteConfig;

		/// <inheritdoc />
		public bool FipsEnabled => _controllerApi.FipsEnabled;

		/// <inheritdoc />
		public event SiteConfigUpdated OnSiteConfigUpdated;

		/// <inheritdoc />
		public event VpndDisconnectedDelegate OnVpndDisconnected;

		/// <inheritdoc />
		public event VpndConnectedDelegate OnVpndConnected;

		/// <inheritdoc />
		public event FipsEnabledUpdated OnFipsEnabledUpdated;

		/// <inheritdoc />
		public bool HasChangesToDeploy { private get; set; }

		/// <summary>
		/// Collects gateways between calls to PopDisconnectedSites, which swaps in a new list.
		/// </summary>
		private List<DisconnectedGateway> _disconnectedSites = new List<DisconnectedGateway>();
		/// <summary>
		/// Shared by the Sites accessors, the disconnected list, UpdateSiteConfig and Dispose.
		/// </summary>
		private readonly object _internalLock = new object();
		private Sites _sites = new Sites();

		/// <summary>
		/// Constructor for SiteStatusProvider.
		/// </summary>
		/// <param name="controllerUrl"> The URL of the Controller.</param>
		/// <param name="identityProvider">The IdentityPrvoder used to communicate with the Controller.</param>
		/// <param name="tokenProvider">TokenProvider.</param>
		/// <param name="certificateProvider">CertificateProvider.</param>
		/// <param name="controllerApi">The ControllerAPI.</param>
		/// <param name="untrustedClaimsHandler">The untrusted claims service.</param>
		public SiteStatusProvider(ControllerUrl controllerUrl, IdentityProvider identityProvider, ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi, IUntrustedClaimsHandler untrustedClaimsHandler)
		{
			_controllerUrl = controllerUrl;
			_identityProvider = identityProvider;
			_tokenProvider = tokenProvider;
			_controllerApi = controllerApi;
			_certificateProvider = certificateProvider;
			_untrustedClaimsHandler = untrustedClaimsHandler;

			// hook up events
			_controllerApi.OnDnsSettingsChanged += UpdateSiteConfig;
			_controllerApi.OnFipsEnabledChanged += HandleOnFipsEnabledUpdated;
			// These events go to the private overload taking an object. It ignores the argument
			// and rebuilds the whole config.
			_tokenProvider.OnClaimsTokenUpdated += UpdateSiteConfig;
			_tokenProvider.OnEntitlementTokensUpdated += UpdateSiteConfig;
			_certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
			_certificateProvider.OnCaCertificateUpdated += HandleOnCaCertificateUpdated;
		}

		private void HandleOnCaCertificateUpdated()
		{
			// This only marks a pending deploy. While it is true, the Sites setter does not
			// request certificate updates.
			HasChangesToDeploy = true;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// Taking the lock makes unsubscription wait for any rebuild or status update still
			// running.
			lock (_internalLock)
			{
				_controllerApi.OnDnsSettingsChanged -= UpdateSiteConfig;
				_controllerApi.OnFipsEnabledChanged -= HandleOnFipsEnabledUpdated;

				_tokenProvider.OnClaimsTokenUpdated -= UpdateSiteConfig;
				_tokenProvider.OnEntitlementTokensUpdated -= UpdateSiteConfig;
				_certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
				_certificateProvider.OnCaCertificateUpdated -= HandleOnCaCertificateUpdated;
			}
		}

		/// <inheritdoc />
		public SiteConfig SiteConfig
		{
			get => _siteConfig;
			set
			{
				_siteConfig = value;
				// Notifies even on null. UpdateSiteConfig sets this while holding the lock, so
				// handlers run inside it.
				NotifyOnSiteConfigUpdated(value);
			}
		}

		/// <inheritdoc />
		public Sites Sites
		{
			get
			{
				lock (_internalLock)
				{
					// Hands out the live instance, not a copy. The lock only covers reading the
					// reference.
					return _sites;
				}
			}
			set
			{
				lock (_internalLock)
				{
					// compare before and after states
					foreach (var entry in _sites.Statuses)
					{
						// Sites missing from the new value raise no event, and neither do sites
						// that only appear in it.
						if (!value.Statuses.ContainsKey(entry.Key))
						{
							continue;
						}

						var siteStatus = value.Statuses[entry.Key];

						// a connection has been established or lost
						if (entry.Value.SiteState == siteStatus.SiteState)
						{
							continue;
						}

						// Any initialized state going to Disconnected fires disconnected.
						// NotInitialized going to anything but Disconnected fires connected.
						// NotInitialized to Disconnected, or Up to another non-disconnected state,
						// fires nothing.
						if (entry.Value.SiteState != SiteState.NotInitialized && siteStatus.SiteState == SiteState.Disconnected)
						{
							Log.Info($"TUN failure on site '{entry.Key}'. {siteStatus.Error}");
							OnVpndDisconnected?.Invoke(entry.Key);
						}
						else if (entry.Value.SiteState == SiteState.NotInitialized && siteStatus.SiteState != SiteState.Disconnected)
						{
							Log.Info($"TUN connected on site '{entry.Key}'. {siteStatus.Error}");
							OnVpndConnected?.Invoke(entry.Key);
						}
					}

					_sites = value;

					// we don't want to deploy too early at first boot and lose certificates in the process
					//   -> can be a problem if e.g. Network Manager takes a long time to setup a network connection
					//   -> instead assume that if half of the sites have a certificate problem, that could be an issue with NTP
					var statusesRequiringCertRenewal = _sites.Statuses.Count(status => NeedsVpnCertificateRenewal(status.Value));
					if (statusesRequiringCertRenewal > 0)
					{
						Log.Info($"{statusesRequiringCertRenewal} sites require VPN certificate renewal.");

						// The threshold uses integer division. With 5 sites, 5/2 = 2, so two
						// failing sites force renewal. With 1 site the threshold is 0, so any
						// failure qualifies.
						if (statusesRequiringCertRenewal >= (_sites.Statuses.Count / 2) && !HasChangesToDeploy)
						{
							Log.Info("VPN certificate is not compatible with at least half of the sites. Will renew the VPN certificate.");
							Log.Info("Note to administrator: Check time synchronization (NTP) among your appliances.");
							_certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
						}
					}

				
					// This runs after the renewal check, so when both apply NextCaCert overwrites
					// the VpnCert request.
					if (_sites.Statuses.Any(status => status.Value.ErrorCode == (int)TunDriverError.BadCaCertificate))
					{
						if (!HasChangesToDeploy)
						{
							Log.Info("TUN driver rejected the gateway certificate. Will check for the next CA certificate.");
							_certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
						}
					}

					// All() is true for an empty set, so this also logs when no sites are
					// reported.
					if (_sites.Statuses.All(status => status.Value.SiteState == SiteState.Up))
					{
						Log.Info("Connected and logged into all sites.");
					}

					ParseSiteErrors(_sites.Statuses.Values);
				}
			}
		}

		private void ParseSiteErrors(IEnumerable<SiteStatus> siteStatuses)
		{
			// Materializes once so Select does not re-enumerate the source. Distinct handles each
			// error code once per update.
			var statuses = siteStatuses as SiteStatus[] ?? siteStatuses.ToArray();
			var statusErrorCode = statuses.Select(status => status.ErrorCode).Distinct();
			foreach (int errorCode in statusErrorCode)
			{
				ParseSiteError(errorCode);
			}
		}

		private void ParseSiteError(int errorCode)
		{
			Log.Trace($"errorCode '{errorCode}'");

			// Other codes, including the certificate errors handled in the Sites setter, are
			// ignored here.
			switch (errorCode)
			{
				case (int)TunDriverError.BadIpForRoutes:
					Log.Info("Device IP address has changed. Will update entitlement tokens.");
					// Marks the entitlement tokens as expiring and starts a scheduled device-claim
					// update.
					_tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
					_untrustedClaimsHandler.StartScheduledDeviceClaimUpdate();
					break;
				case (int)TunDriverError.IntegrityCheckFailed:
					Log.Info("Integrity check failed. Client will reconnect.");
					break;
			}
		}

		private void HandleOnFipsEnabledUpdated(bool fipsEnabled)
		{
			Log.Debug(fipsEnabled.ToString());
			// Only a switch to enabled is forwarded. The event carries no value, so listeners
			// never learn of disabling.
			if (!fipsEnabled)
			{
				return;
			}

			OnFipsEnabledUpdated?.Invoke();
		}

		private bool NeedsVpnCertificateRenewal(SiteStatus status)
		{
			var error = (TunDriverError)status.ErrorCode;
			return error == TunDriverError.CertificateExpired ||
			       error == TunDriverError.BadCertificate ||
			       error == TunDriverError.CertificateRevoked;
		}

		/// <inheritdoc />
		public void AddDisconnectedSites(DisconnectedGateway disconnectedGateway)
		{
			lock (_internalLock)
			{
				_disconnectedSites.Add(disconnectedGateway);
			}
		}

		/// <inheritdoc />
		public List<DisconnectedGateway> PopDisconnectedSites()
		{
			lock (_internalLock)
			{
				// Returns the collected list and starts a fresh one under the lock, so each
				// gateway is handed out once.
				var ret = _disconnectedSites;
				_disconnectedSites = new List<DisconnectedGateway>();
				return ret;
			}
		}

		/// <inheritdoc />
		public bool WaitForTokenReAuthentication()
		{
			// True only when the claims token has expired and the identity provider needs a UI
			// step to re-authenticate.
			return _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired && _identityProvider != null && _identityProvider.RequireUiAction();
		}

		private void UpdateSiteConfig(object obj)
		{
			UpdateSiteConfig();
		}

		/// <inheritdoc />
		public void UpdateSiteConfig()
		{
			lock (_internalLock)
			{
				// Until a claims token and authorization data exist, nothing is rebuilt and the
				// previous SiteConfig stays.
				if (_tokenProvider.ClaimsToken == null ||   _tokenProvider.AuthorizationData == null || _controllerApi == null)
				{
					return;
				}
				// Set before building, so even a config with no sites counts as a change to
				// deploy.
				HasChangesToDeploy = true;

				var sites = new List<Site>();

				// don't pass site info, if the ET needs to be updated.
				if (!WaitForTokenReAuthentication())
				{
					foreach (var entitlementToken in _tokenProvider.AuthorizationData.Tokens)
					{
						var spaConfigWithMode = _certificateProvider.GetSpa(entitlementToken).ToSpaConfig();

						var site = SiteParser.CreateSite(entitlementToken, spaConfigWithMode);
						sites.Add(site);
					}
				}

				var controllersList = new List<string>();
				if (_controllerUrl != null)
				{
					var hostPort = _controllerUrl.Url.Host;
					// A host with a colon and no bracket is taken as a bare IPv6 literal and
					// bracketed. For example, host fd00::1 on port 443 becomes "[fd00::1]:443",
					// while host controller becomes "controller:443".
					if (hostPort.Contains(":") && !hostPort.Contains("["))
					{
						hostPort = "[" + hostPort + "]";
					}
					hostPort = hostPort + ":" + _controllerUrl.Url.Port;
					controllersList.Add(hostPort);
				}

				var ringfenceRuleContracts = new List<RingfenceContract>();
				foreach (var ringfenceRuleContract in _tokenProvider.AuthorizationData.RingfenceRules)
				{
					// Each action becomes its own contract carrying the rule's name. Ports fall
					// back to Types when null.
					foreach (var action in ringfenceRuleContract.Actions)
					{
						ringfenceRuleContracts.Add(
							new RingfenceContract
							{
								Name = ringfenceRuleContract.Name,
								Action = action.Action,
								Direction = action.Direction,
								Protocol = action.Protocol,
								Hosts = action.Hosts,
								Ports = action.Ports ?? action.Types
							});
					}
				}

				// Assigning the property raises OnSiteConfigUpdated while the lock is still held.
				SiteConfig = new SiteConfig(sites)
				{
					CaCert = _certificateProvider.CaCertificate,
					ClientCertificateP12 = _certificateProvider.VpnCertificate,

					DnsServers = _controllerApi.DnsSettings.DnsServers,
					DnsSearchDomains = _controllerApi.DnsSettings.DnsSearchDomains,
					BlockLocalDnsRequests = _controllerApi.DnsSettings.BlockLocalDnsRequests,
					RingfenceRules = ringfenceRuleContracts,
					VerifyFirewall = _tokenProvider.AuthorizationData.TamperProofing,
					VerifyRoutes = _tokenProvider.AuthorizationData.TamperProofing,
					Controllers = controllersList
				};
			}
		}

		private void NotifyOnSiteConfigUpdated(SiteConfig siteConfig)
		{
			// Logs the config text, or null when the config is null.
			Log.Debug(siteConfig?.ToString());
			OnSiteConfigUpdated?.Invoke(siteConfig);
		}
	}
}
