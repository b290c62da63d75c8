/*
 * Holds and retrieves CA and VPN certificates. The CA certificate is fetched by controller URL
 * with secure storage, the next CA certificate with a claims token, and the VPN certificate is
 * stored under a given storage name. Events report updates, and GetSpa builds an SpaConfig from an
 * entitlement token.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void CaCertificateInfoUpdated();
    public delegate void VpnCertificateInfoUpdated();

    /// <summary>
    /// NoUpdate is 0, so it is the default.
    /// </summary>
    public enum CertificationForceUpdate
    {
        NoUpdate,
        NextCaCert,
        VpnCert
    }

    public interface ICertificateProvider
    {
        event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        event CaCertificateInfoUpdated OnCaCertificateUpdated;
        /// <summary>
        /// CaCertificate is settable, while VpnCertificate is read-only.
        /// </summary>
        string CaCertificate { get; set; }
        string VpnCertificate { get; }

        CertificationForceUpdate CertificationForceUpdate
        {
            get; set;
        }
        SpaConfig GetSpa(EntitlementToken entitlementToken);
        void CleanLoginTokens();
        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token);
        /// <summary>
        /// Returns a bool, whereas RetrieveCaCertificate returns a string and
        /// RetrieveNextCaCertificate returns nothing.
        /// </summary>
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName);
        void RemoveClientCertificate(ControllerUrl controllerUrl);
    }
}
