/*
 * Holds the CA certificate and the VPN client certificate for the current session, and fires an
 * event whenever either is assigned. RetrieveCaCertificate prefers a CA certificate stored for the
 * controller host; otherwise it fetches one and marks the VPN certificate for renewal.
 * RetrieveVpnCertificate reuses a stored client certificate unless that mark is set. Otherwise it
 * generates an RSA key pair, has the controller sign the public key, then packages and stores the
 * result. Key and certificate work goes through an ISslProvider, with OpenSslProvider as the
 * default.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private string _caCertificate;

        /// <summary>
        /// The setter fires OnCaCertificateUpdated on every assignment, even when the value is null
        /// or unchanged.
        /// </summary>
        public string CaCertificate
        {
            get { return _caCertificate; }
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Set to VpnCert when a new CA certificate is fetched, and back to NoUpdate once a VPN
        /// certificate has been signed. RetrieveVpnCertificate checks it to decide whether a stored
        /// certificate may be reused.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;

        private string _vpnCertificate;

        /// <summary>
        /// The private setter fires OnVpnCertificateUpdated on each assignment. That includes the
        /// null set by CleanLoginTokens and the raw storage lookup in RetrieveVpnCertificate.
        /// </summary>
        public string VpnCertificate
        {
            get { return _vpnCertificate; }
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Uses OpenSslProvider by default; the other overload lets a different ISslProvider be
        /// supplied.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
            : this(secureStorage, tokenProvider, new OpenSslProvider())
        {}

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }

        /// <summary>
        /// Returns null when a stored certificate is used, and the fetched certificate otherwise,
        /// so a non-null result means it came from the controller. Example: a certificate is stored
        /// for the host, so CaCertificate is set, the event fires, null is returned and the
        /// force-update flag is left untouched.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage)
        {
            string storedCaCert = storage.FetchCaCertificate(controllerUrl.Url.Host);
            // If we already have a CA certificate we use it!
            if (!string.IsNullOrEmpty(storedCaCert))
            {
                Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
                CaCertificate = storedCaCert;
                return null;
            }

            // If not we get it from controller
            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            // The fetched value is returned to the caller; this method does not write it to
            // storage.
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);

            // We need to update our vpn certificate because our CA has new public key
            CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return CaCertificate;
        }

        /// <summary>
        /// Only HttpNotFoundException, meaning no next CA certificate exists, is caught and logged;
        /// any other failure propagates. A received certificate is stored under the controller host
        /// through the injected secure storage.
        /// </summary>
        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token)
        {
            try
            {
                Log.Info($"Checking next CA certificate.");
                var nextCaCert = fetcher.GetNextCaCertificate(token);
                Log.Info("Received a next CA certificate. Storing it.");
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCert);
            }
            catch (HttpNotFoundException)
            {
                Log.Info("No next CA certificate in the system.");
            }
        }

        /// <summary>
        /// Only the in-memory VPN certificate is cleared. Stored copies are left as they are;
        /// RemoveClientCertificate is what deletes them.
        /// </summary>
        public void CleanLoginTokens()
        {
            VpnCertificate = null;
        }

        /// <summary>
        /// Returns an empty SpaConfig when the site has no SPA key; otherwise Name is the site id
        /// and Key is the SPA key. The token and its SiteInfo must not be null.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            // SPA config
            var spaConfig = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaConfig.Name = entitlementToken.SiteInfo.Id;
                spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaConfig;
        }

        /// <summary>
        /// Returns true when a certificate is available after the call, and false only when signing
        /// fails. Example: a stored certificate with the flag at NoUpdate is reused and true is
        /// returned. A stored certificate with the flag at VpnCert triggers a new key pair and
        /// signing, then the flag is reset and the new certificate is stored.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName)
        {
            var distinguishedName = token.Info.DistinguishedName;

            // This assignment fires the update event even when storage returns null or the value
            // is replaced further down.
            VpnCertificate = storage.FetchClientCertificate(storageName);
            if (VpnCertificate != null && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
                return true;
            }

            var msg = VpnCertificate == null 
                ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key-pair."
                : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key-pair.";
            Log.Info(msg);
            var rsaKeyPair = _sslProvider.GenerateKeyPair();

            Log.Info("A new key-pair for VPN certificate is generated. Requesting for controller to create a certificate out of it.");
            // On failure VpnCertificate keeps whatever storage returned, possibly null, and the
            // force-update flag stays set, so the next call tries to renew again.
            if (!SignVpnCertificate(rsaKeyPair.PublicKey, out string response, fetcher, token))
            {
                Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
                return false;
            }

            Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
            Log.Debug(response);

            // Cleared only after a successful signing, so a failed attempt keeps forcing renewal.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info("VPN certificate retrieved for " + distinguishedName + ".");

            // The stored value is the provider's combination of the new private key and the signed
            // certificate, not the raw signing response.
            VpnCertificate = _sslProvider.CreateCertificate(rsaKeyPair, response);
            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
            return true;
        }

        /// <summary>
        /// A null response from the fetcher counts as failure; the out value is that same response.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher, ClaimsToken token)
        {
            vpnCertificate = fetcher.SignVpnCertificate(token, rsaPublicKey);
            return vpnCertificate != null;
        }

        /// <summary>
        /// Does nothing without a claims token, because the storage name is derived from both the
        /// controller URL and the token's distinguished name.
        /// </summary>
        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            if (_tokenProvider.ClaimsToken == null)
            {
                return;
            }

            string clientCertificateName = ControllerCertificate.CreateCertificateStorageName(
                controllerUrl,
                _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(clientCertificateName);
        }
        
        

        #region implementation

        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;
        #endregion
    }
    
    /// <summary>
    /// Default ISslProvider; every method delegates to an OpenSSL shim function.
    /// </summary>
    class OpenSslProvider : ISslProvider
    {
        /// <summary>
        /// The integer value of each member is what gets passed as the info selector to
        /// shim_get_certificate_info.
        /// </summary>
        public enum CertificateInfoType
        {
            Subject,
            Signature,
            FingerprintSha1,
            FingerprintSha256,
            FingerprintSha512
        }
        
        /// <summary>
        /// Requests a 4096-bit key and splits the shim's result on commas. Part 1 becomes the first
        /// RsaKeyPair argument and part 0 the second; a result with fewer than two parts would
        /// throw.
        /// </summary>
        public RsaKeyPair GenerateKeyPair()
        {
            string[] rsaKeys = Openssl.OpenSslWrapper.shim_rsa_keygen(4096).Split(',');
            return new RsaKeyPair(rsaKeys[1], rsaKeys[0]);
        }
        
        /// <summary>
        /// Combines the signed certificate with the key pair's private key through the PKCS#12
        /// shim.
        /// </summary>
        public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
        {
            return Openssl.OpenSslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
        }

        /// <summary>
        /// Casts FingerprintSha256 to its integer value to select which certificate info the shim
        /// returns.
        /// </summary>
        public static string GetCertificateFingerprintSha256(string caCert)
        {
            return Openssl.OpenSslWrapper.shim_get_certificate_info(caCert, (int) CertificateInfoType.FingerprintSha256);
        }
    }
}
