using System;
using System.ServiceProcess;
using System.Threading;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Hosts an ISystemService: under the service control manager on Windows, otherwise in the
    /// foreground until Ctrl+C or SIGTERM. Either way it ends with Stopping and Dispose.
    /// </summary>
    public static class WindowsService
    {
        public static void Start(ISystemService service)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
            {
                ServiceBase.Run(new SystemServiceHost(service));
                return;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, args) =>
            {
                args.Cancel = true;
                stopped.Set();
            };
            var sigterm = CreateUnixSignal("SIGTERM");
            if (sigterm != null)
            {
                new Thread(() =>
                {
                    sigterm.WaitOne();
                    stopped.Set();
                }) {IsBackground = true}.Start();
            }

            Log.Info("Starting service in the foreground");
            service.StartService();
            stopped.WaitOne();
            Log.Info("Stopping service");
            service.Stopping();
            service.Dispose();
        }

        /// <summary>
        /// Mono's handle for a Unix signal, when the program runs under Mono; SIGTERM ends it at once
        /// otherwise.
        /// </summary>
        private static WaitHandle CreateUnixSignal(string name)
        {
            const string monoPosix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            var signalType = Type.GetType("Mono.Unix.UnixSignal" + monoPosix);
            var signumType = Type.GetType("Mono.Unix.Native.Signum" + monoPosix);
            return signalType == null || signumType == null
                ? null
                : (WaitHandle) Activator.CreateInstance(signalType, Enum.Parse(signumType, name));
        }

        private class SystemServiceHost : ServiceBase
        {
            private readonly ISystemService _service;

            public SystemServiceHost(ISystemService service)
            {
                _service = service;
            }

            protected override void OnStart(string[] args)
            {
                _service.StartService();
            }

            protected override void OnStop()
            {
                _service.Stopping();
                _service.Dispose();
            }
        }
    }
}
