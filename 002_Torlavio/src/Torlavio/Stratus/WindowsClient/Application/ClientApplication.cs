using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Torlavio.Stratus.WindowsClient.Application.Interfaces;
using Torlavio.Stratus.WindowsClient.Proxy;
using Torlavio.Stratus.WindowsClient.Script;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Torlavio.Stratus.WindowsClient.Updater;
using Stratus.WindowsClient.Logs;
using Stratus.WindowsClient.SystemInformation;
using Stratus.WindowsClient.SystemInformation.DeviceId;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Communication.Rest.Server;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Server;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Application
{
    /// <summary>
    /// The per-user client: its business logic waits for the desktop UI, which connects over the
    /// UI pipe and answers the tasks the logic raises. The process ends when the UI's main
    /// connection closes. SAML responses come back to a local REST server.
    /// </summary>
    public class ClientApplication : IWindowsApplication
    {
        /// <summary>
        /// The loopback port where the identity provider posts SAML responses (POST /saml).
        /// </summary>
        public const int SamlServicePort = 29001;

        private readonly ClientOptions _options;

        public ClientApplication(ClientOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// "evsatix.ui.&lt;-u&gt;"; without -u the user's name stands in.
        /// </summary>
        private string UiPipeName => string.Format(ServiceConstants.UiPipeServiceNameFormat, _options.UiPipeArgs ?? Environment.UserName);

        /// <summary>
        /// A log level found in the registry takes precedence over the parsed one. Logs go to the
        /// program data folder, to stdout with -c, or nowhere with -f.
        /// </summary>
        public void SetupLog(WindowsOptions windowsOptions, LogLevel parsedLogLevel)
        {
            Log.Level = parsedLogLevel;
            if (LogUtil.ReadLogLevelRegistry(out var logLevel))
            {
                Log.Level = logLevel;
            }

            Log.Logger = _options.LogToConsole ? new ConsoleLog()
                : _options.NoLogToFile ? null
                : (ILogger) new FileLog(ProgramPaths.GetProgramDataPath("EvsaTix"), "client");
        }

        /// <summary>
        /// Migration runs on every start.
        /// </summary>
        public bool UpgradeRequired()
        {
            return true;
        }

        public void PreMigration()
        {
            Migrate.PreMigration(MigrateType.Application);
        }

        public void PostMigration(SecureStorageBase secureStorage)
        {
            Migrate.PostMigration(MigrateType.Application, secureStorage);
        }

        /// <summary>
        /// Builds the user's configuration: the user's keychain and certificates, the tunnel pipe,
        /// and the update logic that offers new versions in the UI.
        /// </summary>
        public WindowsLogicConfiguration CreateConfiguration()
        {
            var keychain = new Keychain();
            var secureStorage = new UserSecureStorage(new CertificateManager("EvsaTix"), keychain);
            var settingsManager = new UserSettingsManager(keychain);
            var actionCenter = new ActionCenter();
            var versionUpdateLogic = new WindowsVersionUpdateLogic(settingsManager, actionCenter);
            var appConfiguration = new AppConfiguration(settingsManager, secureStorage)
            {
                SystemInformationProvider = new SystemInformationProvider(new RegistryFirstWmicBackup()),
                DemandClaimProvider = new OnDemandClaimProvider(),
                DeviceScriptHandler = new DeviceScriptHandler(settingsManager,
                    new List<ScriptExtensionHandler> {new PowerShellScriptExtension(), new VbScriptExtension()}),
                PlatformTools = new UserPlatformTools()
            };

            return new WindowsLogicConfiguration
            {
                ActionCenter = actionCenter,
                AppConfiguration = appConfiguration,
                LogicFactory = new LogicFactory(appConfiguration,
                    new PipeClientFactory(ServiceConstants.TunPipeName, settingsManager.TimeoutSettings.ConnectionTimeout),
                    actionCenter, versionUpdateLogic),
                SecureStorageBase = secureStorage,
                VersionUpdateLogic = versionUpdateLogic
            };
        }

        /// <summary>
        /// An update is offered to the user in the UI once the client runs, not before it starts.
        /// </summary>
        public bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic)
        {
            return false;
        }

        /// <summary>
        /// Serves SAML responses and the UI pipe, and runs the logic until it ends. Without the
        /// SAML port (another user's client holds it) the client runs on, with no SAML sign-in.
        /// </summary>
        public void Start(WindowsLogicConfiguration windowsConfig)
        {
            var samlService = new SamlService();
            samlService.OnSamlTokenReceived += SamlTokenReceiver.Receive;
            using (var samlServer = new HttpServer(SamlServicePort, new FormRestServerExecutor(samlService)))
            using (var app = new App(windowsConfig.LogicFactory,
                       new PipeServiceListenerFactory(UiPipeName, App.DefaultQuitOnConnectionLost, windowsConfig.ActionCenter, UiPipeName)))
            {
                try
                {
                    samlServer.Start();
                }
                catch (SocketException e)
                {
                    Log.Error($"SAML responses cannot be received on port {SamlServicePort}: {e.Message}");
                }

                app.RunUntilExit();
            }
        }
    }
}
