/*
 * Contract for the startup steps of a Windows client: configuring logging from parsed options,
 * detecting a needed upgrade with pre- and post-migration hooks, building a configuration,
 * checking for updates, and starting. Start takes the WindowsLogicConfiguration that
 * CreateConfiguration returns.
 */
using CommandLine;
using Torlavio.Stratus.WindowsClient;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using System;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Application.Interfaces
{
    public interface IWindowsApplication
    {
        void SetupLog(WindowsOptions windowsOptions, LogLevel parsedLogLevel);

        Boolean UpgradeRequired();
        void PreMigration();

        void PostMigration(SecureStorageBase secureStorage);

        WindowsLogicConfiguration CreateConfiguration();

        Boolean CheckUpdateAvailable(IVersionUpdateLogic updateLogic);

        void Start(WindowsLogicConfiguration windowsConfig);
    }
}
