using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// The platform services a LogicFactory is built from. Settings and storage are fixed at
    /// construction; the providers are set by the program, and PlatformTools and
    /// FIDO2Communication default to the stand-ins used when the platform has none.
    /// </summary>
    public class AppConfiguration
    {
        public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }

        public ISettingsManager SettingsManager { get; }
        public ISecureStorage SecureStorage { get; }
        public ISystemInformationProvider SystemInformationProvider { get; set; }
        public IOnDemandClaimProvider DemandClaimProvider { get; set; }
        public IDeviceScriptHandler DeviceScriptHandler { get; set; }

        /// <summary>
        /// Defaults to NullPlatformTools, which always lets the client run.
        /// </summary>
        public IPlatformTools PlatformTools { get; set; } = new NullPlatformTools();

        /// <summary>
        /// Defaults to NoDeviceFIDO2Communication, which answers that no security key is present.
        /// </summary>
        public IFIDO2Communication FIDO2Communication { get; set; } = new NoDeviceFIDO2Communication();
    }
}
