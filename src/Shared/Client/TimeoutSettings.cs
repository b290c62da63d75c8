using Shared.Base.Types;

namespace Shared.Client
{
    /// <summary>
    /// As a struct, new TimeoutSettings() with no arguments and default(TimeoutSettings) leave
    /// every field at zero. Only a call passing at least one argument, or DefaultTimeouts, gets the
    /// values below.
    /// </summary>
    public struct TimeoutSettings
    {
        /// <summary>
        /// Initial timeout before re-attempting Tunnel creation/readiness once we are authenticated and online.
        /// </summary>
        public int ConnectingStatusTimeout;

        /// <summary>
        /// Timeout while active connection attempt is performed.
        /// </summary>
        public int ConnectionTimeout;

        /// <summary>
        /// Pseudo-timers.
        /// </summary>
        public int LogicTimeout;

        /// <summary>
        /// Timeout in milliseconds for running a device script.
        /// </summary>
        public int RunScriptTimeout;

        /// <summary>
        /// How often to refresh device claims.
        /// </summary>
        public int DeviceClaimsUpdateInterval;

        /// <summary>
        /// Timeout until we force Gateway endpoints to be terminated after logout has been expedited.
        /// </summary>
        public int GatewayLogoutTimeout;


        /// <summary>
        /// Worked defaults: runScriptTimeout 10 * 1000 = 10000 ms (10 s), gatewayLogoutTimeout 5000
        /// ms (5 s), deviceClaimsUpdateInterval 5 * 60 * 1000 = 300000 ms (5 min).
        /// </summary>
        public TimeoutSettings(int connectingStatusTimeout = 25,
            int connectionTimeout = 10,
            int logicTimeout = 100,
            int runScriptTimeout = 10 * 1000,
            int gatewayLogoutTimeout = 5 * 1000,
            int deviceClaimsUpdateInterval = 5 * 60 * 1000)
        {
            ConnectingStatusTimeout = connectingStatusTimeout;
            ConnectionTimeout = connectionTimeout;
            DeviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
            LogicTimeout = logicTimeout;
            GatewayLogoutTimeout = gatewayLogoutTimeout;
            RunScriptTimeout = runScriptTimeout;
        }

        /// <summary>
        /// These values repeat the constructor defaults rather than reading them, so a change to
        /// one set does not reach the other.
        /// </summary>
        public static TimeoutSettings DefaultTimeouts
        {
            get { return new TimeoutSettings(connectingStatusTimeout: 25,
                                             connectionTimeout: 10,
                                             logicTimeout: 100, 
                                             runScriptTimeout: 10 * 1000,
                                             gatewayLogoutTimeout: 5 * 1000,
                                             deviceClaimsUpdateInterval: 5*60*1000); }
        }

        /// <summary>
        /// A new instance is created on every call, so no two callers share one.
        /// </summary>
        public static TimeoutIncreasing CreateBackoffTimeout()
        {
            return new TimeoutIncreasing(1, 5);
        }

        public override string ToString()
        {
            return $"ConnectingStatusTimeout {ConnectingStatusTimeout}, ConnectionTimeout {ConnectionTimeout}, " +
                $"LogicTimeout {LogicTimeout}, RunScriptTimeout {RunScriptTimeout}, " +
                $"DeviceClaimsUpdateInterval {DeviceClaimsUpdateInterval}, GatewayLogoutTimeout {GatewayLogoutTimeout}";
        }
    }
}
