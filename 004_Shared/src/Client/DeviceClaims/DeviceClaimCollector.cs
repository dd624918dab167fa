/*
 * Gathers the facts a device reports about itself as claims, and applies managed app
 * configuration. GetSystemClaims starts from the provider's custom information and adds fixed
 * keys: admin status, version, OS, locale, firewall, MAC addresses, the IPs found here, and the
 * service flag. RenewAndMigrateClaims puts those fresh claims in a new UntrustedClaimsToken and
 * copies a few listed keys over from the old token. GetOnDemandClaimValue maps a command string to
 * a single provider query. ProcessManagedAppConfig parses and stores the provisioned config and
 * may change the controller URL, and ManagedAppConfigDeviceClaims later reads the stored config
 * back as claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims
{
    public static class DeviceClaimCollector
    {
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameClientIps = "clientIPs";
        private const string NameService = "isService";

        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, bool isService)
        {
            // Custom information is the base set, and a null result gives an empty dictionary. The
            // fixed keys are added with Add, so custom information must not already use any of
            // them, or a standard Dictionary throws ArgumentException.
            var claims = systemInformationProvider.GetCustomSystemInformation() ?? new Dictionary<string, object>();

            // required so DeviceClaimChecks can be more easily evaluated
            var isUserAdmin = systemInformationProvider.IsAdmin();
            claims.Add(NameAdminClaim, isUserAdmin);
            var clientVersion = systemInformationProvider.GetClientVersion();
            claims.Add(NameClientVersion, clientVersion);
            var os = systemInformationProvider.OsInformation;
            claims.Add(NameOs, os);
            var locale = systemInformationProvider.GetLocale();
            claims.Add(NameLocale, locale);
            var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
            claims.Add(NameFirewallEnabled, firewallEnabled);
            var macs = systemInformationProvider.MacAddresses;
            claims.Add(NameMacAddresses, macs);
            // The provider supplies the MAC addresses, but the IPs are always read here from the
            // live network interfaces.
            claims.Add(NameClientIps, GetClientIps());
            claims.Add(NameService, isService);

            return new ComparableDictionary(claims);
        }

        /// <summary>
        /// The switch compares command names case-sensitively. An unknown command returns null
        /// without logging. Any exception raised while reading a parameter or querying the provider
        /// is logged as a warning and also returns null, so callers cannot tell failure from an
        /// unknown command.
        /// </summary>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim)
        {
            try
            {
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        return onDemandClaimProvider.ProcessList();
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// These keys are copied from the previous token into a renewed one, so they survive claim
        /// renewal. Currently only "reason" is copied.
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string>
        {
            "reason"
        };

        /// <summary>
        /// oldToken is dereferenced without a null check, so a previous token is required. Fresh
        /// claims are added first, and migrated keys are added after them.
        /// </summary>
        public static UntrustedClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, UntrustedClaimsToken oldToken, bool isService)
        {
            // Fist get all the new claims
            var newTokenClaims = new UntrustedClaimsToken();
            var collectedClaims = GetSystemClaims(systemInformationProvider, isService);
            newTokenClaims.AddClaims(collectedClaims);

            // Then migrate over any claims that should exist from the old one
            foreach (var key in MigrateKeys)
            {
                // A key is copied only when the old token's Plain set contains it. Absent keys are
                // skipped instead of being added empty.
                if (oldToken.Plain.ContainsKey(key))
                {
                    newTokenClaims.AddClaim(key, oldToken.Plain[key]);
                }
            }

            return newTokenClaims;
        }

        /// <summary>
        /// Collects unicast addresses only from interfaces that are Up. It drops IPv6 link-local,
        /// loopback, and IPv4 link-local addresses, the last found by the "169.254." text prefix.
        /// An address bound to more than one interface appears once because of Distinct.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            var ipList = new List<string>();

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    ipList.AddRange(networkInterface.GetIPProperties().UnicastAddresses
                        .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal &&
                                         !IPAddress.IsLoopback(ipInfo.Address) &&
                                         !ipInfo.Address.ToString().StartsWith("169.254."))
                        .Select(ipInfo => ipInfo.Address.ToString()));
                }
            }

            return new ComparableList(ipList.Distinct().ToList());
        }

        /// <summary>
        /// Unlike GetClientIps, this takes every interface whatever its status. It skips only
        /// interfaces with an empty physical address and does not remove duplicates.
        /// </summary>
        public static ComparableList GetMacAddresses()
        {
            return new ComparableList(NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()))
                .Select(nic => nic.GetPhysicalAddress().ToString()));
        }

        /// <summary>
        /// The "ag_" prefix puts this key, and any other key starting with "ag_", outside the
        /// claims built by ManagedAppConfigDeviceClaims.
        /// </summary>
        public static string ManagedAppConfigMainKey = "ag_config"; // base config - will no be included as device claim
        /// <summary>
        /// ProcessManagedAppConfig reads this key to change the controller URL.
        /// </summary>
        public static string ManagedAppConfigControllerUrl = "ag_url"; // if present in settings overrides the controller url

        /// <summary>
        /// Reads the stored managed config, not a new one. Every key that does not start with "ag_"
        /// becomes a string claim. A null or empty config gives an empty dictionary. Only
        /// FormatException is caught here, so other parse exceptions reach the caller.
        /// </summary>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            var deviceClaims = new Dictionary<string, object>();

            var itemsJson = settingsManager.ManagedAppConfig;

            if (!string.IsNullOrEmpty(settingsManager.ManagedAppConfig))
            {
                try
                {
                    var items = Serializer.ToObject<Dictionary<string, string>>(settingsManager.ManagedAppConfig);
                    foreach (var key in items.Keys)
                    {
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            deviceClaims.Add(key, items[key]);
                        }
                    }
                }
                catch (FormatException e)
                {
                    Log.Error($"Error while loading managed app config: {e}");
                }
            }

            return deviceClaims;
        }

        /// <summary>
        /// An empty config is logged and ignored, leaving the stored settings untouched. Otherwise
        /// the config is applied only when it differs from the stored one or when enforced is true.
        /// Any exception, whether from parsing or from building the Uri, is caught at the end. In
        /// that case nothing is stored, because the URL step runs before the store.
        /// </summary>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced)
        {
            try
            {
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Error($"Loading empty managed app config");
                    return;
                }
                Log.Info($"Loading managed app config: {provisionedConfig}");
                if (enforced || provisionedConfig != settingsManager.ManagedAppConfig)
                {
                    var items = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);

                    string controllerUrl;
                    // TryGetValue leaves controllerUrl null when the key is missing, and the check
                    // below then skips the URL step.
                    items.TryGetValue(ManagedAppConfigControllerUrl, out controllerUrl);
                    if (!string.IsNullOrEmpty(controllerUrl))
                    {
                        Log.Info($"Loading managed controller url: {controllerUrl}");
                        // A relative or unparsable URL throws here and jumps to the outer catch,
                        // which also skips storing the config.
                        var uri = new Uri(controllerUrl);
                        if (uri.IsWellFormedOriginalString() && settingsManager.ControllerUrl != uri)
                        {
                            settingsManager.ControllerUrl = uri;
                        }
                        else if (!uri.IsWellFormedOriginalString())
                        {
                            Log.Error($"Invalid controller url in app config: {controllerUrl}");
                        }
                    }

                    // When enforced is true and the config is unchanged, the URL is applied again
                    // but the setter is not called.
                    if (settingsManager.ManagedAppConfig != provisionedConfig)
                    {
                        settingsManager.ManagedAppConfig = provisionedConfig;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Invalid managed app config: {e}");
            }
        }
    }

    /// <summary>
    /// Data contract for the OS details sent in the "os" claim. Parent is left out of the
    /// serialized form when it is null.
    /// </summary>
    [DataContract]
    public class Os
    {
        [DataMember(Name = "name")]
        public string Name { get; protected set; }

        [DataMember(Name = "family")]
        public string Family { get; protected set; }

        [DataMember(Name = "version")]
        public string Version { get; protected set; }

        [DataMember(Name = "type")]
        public string Type { get; protected set; }

        [DataMember(Name = "platform")]
        public string Platform { get; protected set; }

        [DataMember(Name = "hostname")]
        public string Hostname { get; protected set; }

        [DataMember(Name = "lcid")]
        public string Lcid { get; protected set; }

        [DataMember(Name = "parent", EmitDefaultValue = false)]
        public string Parent { get; protected set; }

        public Os()
        {
        }

        public Os(string name, string family, string version, string type, string platform, string hostname, string parent = null)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Platform = platform;
            Hostname = hostname;
            // Lcid is always taken from the current culture when the object is built, never from
            // the caller.
            Lcid = System.Globalization.CultureInfo.CurrentCulture.LCID.ToString();
            Parent = parent;
        }

        /// <summary>
        /// Two instances are equal when Name, Family, Version, Type, Platform and Hostname match.
        /// Lcid and Parent are ignored, so instances built under different cultures still compare
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            return obj is Os && Equals((Os)obj);
        }

        /// <summary>
        /// other is not null-checked here. The public Equals calls this only after confirming the
        /// object is an Os.
        /// </summary>
        protected bool Equals(Os other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Family, other.Family) && string.Equals(Version, other.Version) && string.Equals(Type, other.Type) && string.Equals(Platform, other.Platform) && string.Equals(Hostname, other.Hostname);
        }

        /// <summary>
        /// The hash uses the same six fields as Equals, so equal instances get equal hashes.
        /// unchecked lets the multiply-by-397 chain wrap around on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Family != null ? Family.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Platform != null ? Platform.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Hostname != null ? Hostname.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
