using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using CommandLine;
using Shared.Debug;
using Torlavio.Stratus.WindowsClient.Application;
using Torlavio.Stratus.WindowsClient.Application.Interfaces;
using Torlavio.Stratus.WindowsClient.Proxy;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient
{
    internal static class Program
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = -1;
        private const int TrayPollInterval = 1000;

        /// <summary>
        /// Runs the verb given, or the client when none is given.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            var options = WindowsCommandLineParser.Parse<ClientOptions, HeadlessOptions, PlapOptions, PlapBackwardCompatibilityOptions, UtilityOptions>(args, Console.Out);
            return options.MapResultWithFirstIfNoVerb<ClientOptions, HeadlessOptions, PlapOptions, PlapBackwardCompatibilityOptions, UtilityOptions, int>(
                (ClientOptions opts) => RunApplication(new ClientApplication(opts), opts),
                (HeadlessOptions opts) => RunApplication(new HeadlessApplication(), opts),
                (PlapOptions opts) => RunApplication(new PlapApplication(), opts),
                (PlapBackwardCompatibilityOptions opts) => RunApplication(new PlapApplication(), opts),
                (UtilityOptions opts) => RunUtility(opts),
                (IEnumerable<Error> _) => ExitCodeFailure);
        }

        /// <summary>
        /// Runs the application's steps in order; migration brackets the configuration, and an
        /// available update ends the run before the start.
        /// </summary>
        private static int RunApplication(IWindowsApplication application, WindowsOptions options)
        {
            try
            {
                // Mono starts its socket I/O selector on the first asynchronous socket call, and two
                // threads making that call while a garbage collection begins deadlock for good; the
                // pipe servers and the Controller's HTTP calls are such calls, so make one here first.
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    socket.Listen(1);
                    socket.BeginAccept(_ => { }, null);
                }

                application.SetupLog(options, options.GetParsedLogLevel());
                var upgradeRequired = application.UpgradeRequired();
                if (upgradeRequired)
                {
                    application.PreMigration();
                }

                var configuration = application.CreateConfiguration();
                if (upgradeRequired)
                {
                    application.PostMigration(configuration.SecureStorageBase);
                }

                if (!application.CheckUpdateAvailable(configuration.VersionUpdateLogic))
                {
                    application.Start(configuration);
                }

                return ExitCodeSuccess;
            }
            catch (Exception e)
            {
                Log.Fatal($"The mode '{options.GetType().Name}' ended with an error: {e}");
                Console.Error.WriteLine($"The mode '{options.GetType().Name}' ended with an error: {e.Message}");
                return ExitCodeFailure;
            }
        }

        /// <summary>
        /// With -w, returns once the Windows tray has loaded; where there is no tray there is
        /// nothing to wait for.
        /// </summary>
        private static int RunUtility(UtilityOptions options)
        {
            if (options.WaitForWindows && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                while (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero)
                {
                    Thread.Sleep(TrayPollInterval);
                }
            }

            return ExitCodeSuccess;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);
    }
}
