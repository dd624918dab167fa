using Shared.Base.Types;

namespace Shared.Client
{
    /// <summary>
    /// Timeouts and intervals of the client logic. LogicTimeout and GatewayLogoutTimeout are in
    /// milliseconds (they feed Thread.Sleep and Task.WaitAll); the others are in seconds.
    /// </summary>
    public class TimeoutSettings
    {
        private const int BackoffStartSeconds = 2;
        private const int BackoffMaxSeconds = 60;

        /// <summary>
        /// One shared instance; it cannot change, so every reader sees the same values.
        /// </summary>
        public static TimeoutSettings DefaultTimeouts { get; } = new TimeoutSettings(
            logicTimeout: 500,
            connectingStatusTimeout: 30,
            connectionTimeout: 10,
            runScriptTimeout: 30,
            deviceClaimsUpdateInterval: 300,
            gatewayLogoutTimeout: 5000);

        private TimeoutSettings(int logicTimeout, int connectingStatusTimeout, int connectionTimeout,
            int runScriptTimeout, int deviceClaimsUpdateInterval, int gatewayLogoutTimeout)
        {
            LogicTimeout = logicTimeout;
            ConnectingStatusTimeout = connectingStatusTimeout;
            ConnectionTimeout = connectionTimeout;
            RunScriptTimeout = runScriptTimeout;
            DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
            GatewayLogoutTimeout = gatewayLogoutTimeout;
        }

        /// <summary>
        /// Pause between two passes of the business logic loop, in milliseconds.
        /// </summary>
        public int LogicTimeout { get; }

        /// <summary>
        /// Seconds the signed-in state may stay Connecting before it reports partly connected or
        /// disconnected.
        /// </summary>
        public int ConnectingStatusTimeout { get; }

        /// <summary>
        /// Seconds allowed to open a connection: tunnel pipe, Controller and control channels.
        /// </summary>
        public int ConnectionTimeout { get; }

        /// <summary>
        /// Seconds a device script may run before its claim is given up.
        /// </summary>
        public int RunScriptTimeout { get; }

        /// <summary>
        /// Seconds between two scheduled device claims updates.
        /// </summary>
        public int DeviceClaimsUpdateInterval { get; }

        /// <summary>
        /// Milliseconds to wait for the gateways to log out when the sites are torn down.
        /// </summary>
        public int GatewayLogoutTimeout { get; }

        /// <summary>
        /// A retry timeout that starts Inactive (the first pass runs at once) and, while attempts
        /// keep failing, waits 2 s, then doubles up to 60 s. Each caller gets its own instance.
        /// </summary>
        public static Timeout CreateBackoffTimeout()
        {
            return new Timeout(BackoffStartSeconds, BackoffMaxSeconds, Timeout.Behavior.Inactive);
        }
    }
}
