/*
 * Runs the client as a headless Windows service. It sets the log level and file logger, and runs
 * the system-scope migration steps. It builds one shared object graph of keychain, secure storage,
 * settings manager, pipe client factory, app configuration and logic factory. It then hosts a
 * ServiceApp behind a named pipe server. Start reads ActionCenter, ConfiguratorManager and
 * LogicFactory from its argument, so it needs a configuration shaped like the one
 * CreateConfiguration returns.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using Torlavio.Stratus.WindowsClient.Application.Interfaces;
using Torlavio.Stratus.WindowsClient.Script;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Torlavio.Stratus.WindowsClient.Updater;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using WindowsShared.CommandLine;
using Stratus.WindowsClient.Logs;
using Windows.Shared.Utils;

namespace Torlavio.Stratus.WindowsClient.Application
{
    public class HeadlessApplication : IWindowsApplication
    {
        public void SetupLog(WindowsOptions options, LogLevel parsedLogLevel)
        {
            // The parsed level is applied first; a level returned by LogUtil.ReadLogLevelRegistry
            // then replaces it, so a stored setting wins over the one passed in.
            Log.Level = parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            // The file logger is installed after the level is chosen and writes under the program
            // data path with the "service" name.
            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath("EvsaTix"), "service");
        }

        public bool UpgradeRequired()
        {
            // This variant reports that an upgrade is required unconditionally, without looking at
            // any version.
            return true;
        }

        public void PreMigration()
        {
            // Both migration steps are given system scope; only the post step also receives the
            // secure storage.
            Migrate.PreMigration(MigrateType.System);
        }

        public void PostMigration(SecureStorageBase secureStorage)
        {
            Migrate.PostMigration(MigrateType.System, secureStorage);
        }

        public WindowsLogicConfiguration CreateConfiguration()
        {
            // PowerShell and VBScript extensions are the script handlers passed to
            // DeviceScriptHandler below.
            var scriptExtensionHandlers = new List<ScriptExtensionHandler>
            {
                new PowerShellScriptExtension(),
                new VbScriptExtension()
            };
            // This single keychain with the service prefix is shared by the secure storage and the
            // settings manager.
            var keychain = new Keychain("EvsaTixService:");
            var serviceSecureStorage = new ServiceSecureStorage(new CertificateManager("EvsaTix"), keychain);
            var serviceSettingsManager = new ServiceSettingsManager(serviceSecureStorage, keychain);
            var actionCenter = new ActionCenter();
            // The pipe client's connection timeout is read from the settings manager, so the
            // settings manager has to be built before this factory.
            var textCommunicationFactory = new PipeClientFactory("evsatixtun", serviceSettingsManager.TimeoutSettings.ConnectionTimeout);
            var appConfiguration = new AppConfiguration(serviceSettingsManager, serviceSecureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstWmicBackup()),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(serviceSettingsManager, scriptExtensionHandlers)
            };
            
            // The same actionCenter and appConfiguration instances go both into LogicFactory and
            // into the returned configuration, and the settings manager also serves as
            // ConfiguratorManager.
            return new WindowsLogicConfiguration
            {
                ActionCenter = actionCenter,
                AppConfiguration = appConfiguration,
                LogicFactory = new LogicFactory(
                    appConfiguration, 
                    textCommunicationFactory, 
                    actionCenter,
                    new WindowsHeadlessVersionUpdateLogic()
                ),
                ConfiguratorManager = serviceSettingsManager,
                SecureStorageBase = serviceSecureStorage
            };
        }

        /// <summary>
        /// Returns false for whatever update logic is passed in.
        /// </summary>
        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic)
        {
            return false;
        }

        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            // The access list contains only PipeServerFactory.AdminAccessRule.
            var access = new List<PipeAccessRule> { PipeServerFactory.AdminAccessRule };
            // ServiceApp gets a new pipe server factory plus the action center, configurator
            // manager and logic factory from windowsConfig, and WindowsService.Start hosts it.
            WindowsService.Start(new Shared.Client.App.ServiceApp(
                windowsConfig.ActionCenter,
                new PipeServerFactory("evsatix.headless.service", access, "evsatix.headless.service", true, null),
                windowsConfig.ConfiguratorManager,
                windowsConfig.LogicFactory));
        }
    }
}
