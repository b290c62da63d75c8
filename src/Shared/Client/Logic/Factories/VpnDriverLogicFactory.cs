/*
 * Creates a VpnDriverLogic for the shared VPN driver and certificate provider. Each call obtains
 * its backoff timeout from TimeoutSettings.CreateBackoffTimeout rather than storing one in the
 * factory.
 */
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class VpnDriverLogicFactory
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly ICertificateProvider _certificateProvider;

        public VpnDriverLogicFactory(IVpnDriver vpnDriver, ICertificateProvider certificateProvider)
        {
            _vpnDriver = vpnDriver;
            _certificateProvider = certificateProvider;
        }

        public VpnDriverLogic Create(ISiteStatusProvider siteStatusProvider)
        {
            return new VpnDriverLogic(_vpnDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider);
        }
    }
}
