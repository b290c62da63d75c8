/*
 * Bundles the services a client app runs with. Settings and secure storage must be passed to the
 * constructor. The other providers start as null or default implementations, and because they are
 * public writable fields, a platform can replace them after construction.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.FIDO2;

namespace Shared.Client.App.Configuration
{
    public class AppConfiguration
    {
        /// <summary>
        /// These two are readonly, so the constructor is the only place they can be set.
        /// </summary>
        public readonly ISettingsManager SettingsManager;
        public readonly ISecureStorage SecureStorage;
        public ISystemInformationProvider SystemInformationProvider = new NullSystemInformationProvider();
        public IOnDemandClaimProvider DemandClaimProvider = new DefaultOnDemandClaimProvider();
        public IDeviceScriptHandler DeviceScriptHandler = new NullDeviceScriptHandler();
        public IFIDO2Communication FIDO2Communication = new FIDO2NullCommunication();
        public IPlatformTools PlatformTools = new NullPlatformTools();

        public AppConfiguration(
            ISettingsManager settingsManager,
            ISecureStorage secureStorage)
        {
            SettingsManager = settingsManager;
            SecureStorage = secureStorage;
        }
    }
}
