/*
 * Supplies fixed device claims (not admin, firewall off, zero idle time, a set locale and client
 * version) while taking OS and architecture names from PlatformInformation and MAC addresses from
 * DeviceClaimCollector.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using System;
using System.Collections.Generic;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation => new Os(PlatformInformation.PrintOs(), PlatformInformation.PrintOs(), "x", "desktop", PlatformInformation.PrintArchitectureType(), DeviceInfo.MachineName);
        /// <summary>
        /// Each read creates a new random GUID, so separate reads give different device ids.
        /// MachineName is null, and OsInformation passes that null on.
        /// </summary>
        public DeviceInfo DeviceInfo => new DeviceInfo { DeviceId = Guid.NewGuid().ToString(), MachineName = null, Platform = "all" };
        public bool IsAdmin() => false;
        public string GetClientVersion() => "1.0";
        public string GetLocale() => "en_us";
        public ComparableDictionary GetCustomSystemInformation() => new ComparableDictionary(new Dictionary<string, object> { { "custom", "custom1" } });
        public bool IsFirewallEnabled() => false; 
        public ComparableList MacAddresses => DeviceClaimCollector.GetMacAddresses();
        public int SystemIdleTime => 0;
    }
}
