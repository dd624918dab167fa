/*
 * Runs an ISystemService in one of two modes and keeps its lifecycle in one order: StartService,
 * then Stopping, then Dispose. Under the service control manager a SystemServiceHost gets OnStart,
 * OnStop and OnSessionChange callbacks. In the foreground the calling thread starts the service,
 * waits on one event that Ctrl+C or a SIGTERM watcher sets, then shuts down in reverse order.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Shared.Debug;
using Shared.Service.Interfaces;
using Windows.Shared.Interfaces;
using Windows.Shared.UserSessionInfo;

namespace Windows.Shared.Service
{
    /// <summary>
    /// Hosts an ISystemService: under the service control manager on Windows, otherwise in the
    /// foreground until Ctrl+C or SIGTERM. Either way it ends with Stopping and Dispose.
    /// Session logons and logoffs go to the given consumer: from the service control manager, or
    /// in the foreground from the session notice pipe.
    /// </summary>
    public static class WindowsService
    {
        public static void Start(ISystemService service, ISessionChangeConsumer sessionChangeConsumer = null)
        {
            // Both conditions are needed: a console run on Windows is interactive and so stays in
            // the foreground.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
            {
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new SystemServiceHost(service, sessionChangeConsumer));
                return;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, args) =>
            {
                // Cancels the default process termination so the shutdown steps below still run.
                args.Cancel = true;
                stopped.Set();
            };
            // Null unless Mono.Posix can be loaded, in which case no SIGTERM watcher is started.
            var sigterm = CreateUnixSignal("SIGTERM");
            if (sigterm != null)
            {
                // A background thread, so a wait that never ends does not keep the process alive.
                new Thread(() =>
                {
                    sigterm.WaitOne();
                    stopped.Set();
                }) {IsBackground = true}.Start();
            }

            Log.Info("Starting service in the foreground");
            service.StartService();
            // Created after StartService and disposed before Stopping, so the consumer hears of
            // sessions only while the service runs.
            var sessionNotices = sessionChangeConsumer == null ? null : new SessionNoticeListener(sessionChangeConsumer);
            stopped.WaitOne();
            Log.Info("Stopping service");
            sessionNotices?.Dispose();
            service.Stopping();
            service.Dispose();
        }

        /// <summary>
        /// Mono's handle for a Unix signal, when the program runs under Mono; SIGTERM ends it at once
        /// otherwise.
        /// </summary>
        private static WaitHandle CreateUnixSignal(string name)
        {
            // Assembly-qualified suffix for Type.GetType; when Mono.Posix is absent both lookups
            // return null.
            const string monoPosix = ", Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            var signalType = Type.GetType("Mono.Unix.UnixSignal" + monoPosix);
            var signumType = Type.GetType("Mono.Unix.Native.Signum" + monoPosix);
            // The Signum value is parsed from the name, such as "SIGTERM", and passed to the
            // UnixSignal constructor.
            return signalType == null || signumType == null
                ? null
                : (WaitHandle) Activator.CreateInstance(signalType, Enum.Parse(signumType, name));
        }

        private class SystemServiceHost : ServiceBase
        {
            private readonly ISystemService _service;
            private readonly ISessionChangeConsumer _sessionChangeConsumer;

            public SystemServiceHost(ISystemService service, ISessionChangeConsumer sessionChangeConsumer)
            {
                _service = service;
                _sessionChangeConsumer = sessionChangeConsumer;
                // ServiceBase delivers session changes only when this flag is set, so
                // OnSessionChange never runs with a null consumer.
                CanHandleSessionChangeEvent = sessionChangeConsumer != null;
            }

            protected override void OnStart(string[] args)
            {
                _service.StartService();
            }

            protected override void OnStop()
            {
                // Same order as the foreground path: Stopping, then Dispose.
                _service.Stopping();
                _service.Dispose();
            }

            protected override void OnSessionChange(SessionChangeDescription change)
            {
                // Only logon and logoff look up a user; other reasons, and sessions with no user
                // name, end here without a call.
                var user = change.Reason == SessionChangeReason.SessionLogon || change.Reason == SessionChangeReason.SessionLogoff
                    ? Session.GetUser(change.SessionId)
                    : null;
                if (user == null)
                {
                    return;
                }

                if (change.Reason == SessionChangeReason.SessionLogon)
                {
                    _sessionChangeConsumer.NewSessionUser(user);
                }
                else
                {
                    _sessionChangeConsumer.RemovedSessionUser(user);
                }
            }
        }
    }
}
