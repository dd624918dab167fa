using System.Collections.Generic;
using System.IO.Pipes;
using System.Reflection;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider;
using Shared.Cryptography;
using Shared.Debug;
using Stratus.WindowsClient.Logs;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Torlavio.Stratus.WindowsClient.Application.Interfaces;
using Torlavio.Stratus.WindowsClient.Plap;
using Torlavio.Stratus.WindowsClient.Plap.Configuration;
using Torlavio.Stratus.WindowsClient.Plap.Factory;
using Torlavio.Stratus.WindowsClient.Plap.Login;
using Torlavio.Stratus.WindowsClient.Script;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Torlavio.Stratus.WindowsClient.Updater;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Windows.Shared.SettingsManagement;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Application
{
    /// <summary>
    /// The logon-screen (PLAP) service: signs in with the credentials the credential provider
    /// passes on "evsatix.plap.service", keeps them in memory only, and once that user's desktop
    /// session opens hands the connection to a UI started there on "evsatix.plap.ui".
    /// </summary>
    public class PlapApplication : IWindowsApplication
    {
        private PlapUntrustedClaimsHandler _untrustedClaimsHandler;

        /// <summary>
        /// A PLAP log level found in the registry takes precedence over the parsed level.
        /// </summary>
        public void SetupLog(WindowsOptions options, LogLevel parsedLogLevel)
        {
            Log.Level = parsedLogLevel;
            if (LogUtil.ReadPlapLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath("EvsaTix"), "plap");
        }

        public bool UpgradeRequired()
        {
            return true;
        }

        public void PreMigration()
        {
            Migrate.PreMigration(MigrateType.System);
        }

        public void PostMigration(SecureStorageBase secureStorage)
        {
            Migrate.PostMigration(MigrateType.System, secureStorage);
        }

        /// <summary>
        /// Builds the configuration as the headless service does, except that credentials stay in
        /// memory and the logic renews claims through the PLAP claims handler.
        /// </summary>
        public WindowsLogicConfiguration CreateConfiguration()
        {
            var keychain = new Keychain(ServiceConstants.ServiceKeychainTargetPrefix);
            var secureStorage = new PlapSecureStorage(new CertificateManager("EvsaTix"), keychain);
            var settingsManager = new ServiceSettingsManager(secureStorage, keychain);
            var actionCenter = new ActionCenter();
            var appConfiguration = new AppConfiguration(settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstWmicBackup()),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(settingsManager,
                    new List<ScriptExtensionHandler> { new PowerShellScriptExtension(), new VbScriptExtension() })
            };
            var tokenProvider = new TokenProvider();
            _untrustedClaimsHandler = PlapUntrustedClaimsHandler.CreateUntrustedClaimsHandler(appConfiguration, tokenProvider);

            return new WindowsLogicConfiguration
            {
                ActionCenter = actionCenter,
                AppConfiguration = appConfiguration,
                LogicFactory = new LogicFactory(appConfiguration,
                    new PipeClientFactory(ServiceConstants.TunPipeName, settingsManager.TimeoutSettings.ConnectionTimeout),
                    actionCenter, new WindowsHeadlessVersionUpdateLogic(), tokenProvider, _untrustedClaimsHandler),
                ConfiguratorManager = settingsManager,
                SecureStorageBase = secureStorage
            };
        }

        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic)
        {
            return false;
        }

        /// <summary>
        /// The UI is the program installed at "ExecutableLocation"; the wait for the desktop runs
        /// the program at "ExecutableServiceLocation", or this program when that is not set.
        /// </summary>
        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            var uiPath = RegistryManager.ReadRegValue(new RegistryQuery(RegistryConstants.RegistryExecutablePath));
            var servicePath = RegistryManager.ReadRegValue(new RegistryQuery(RegistryConstants.RegistryExecutableServicePath))
                              ?? Assembly.GetEntryAssembly().Location;
            Log.Info($"PLAP UI path '{uiPath}', service path '{servicePath}'");

            var listenerFactory = new PlapPipeServiceListenerFactory(ServiceConstants.UiPlapPipeServiceName, false,
                windowsConfig.ActionCenter, _untrustedClaimsHandler);
            var loginContextHandler = new UserLoginContextHandler(windowsConfig.ActionCenter,
                new UserLoginContextFactory(listenerFactory, uiPath, servicePath), windowsConfig.AppConfiguration.SettingsManager);
            var access = new List<PipeAccessRule> { PipeServerFactory.AdminAccessRule };

            WindowsService.Start(new PlapServiceApp(windowsConfig.LogicFactory,
                    new PipeServerFactory(ServiceConstants.PlapPipeServiceName, access, ServiceConstants.PlapPipeServiceName),
                    new PlapJsonRpcServiceFactory(windowsConfig.ActionCenter, windowsConfig.ConfiguratorManager, loginContextHandler),
                    loginContextHandler),
                loginContextHandler);
        }
    }
}
