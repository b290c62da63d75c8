/*
 * Forwards controller requests to one IControllerFetcher built by ControllerFetcherFactory. It
 * holds at most one fetcher at a time and disposes the old one whenever a new one is created or
 * CleanUp runs. Every forwarding method except GetCaCertificate first calls CheckInitialized, so
 * requests made before Initialize or ReinitializeFetcher, or after CleanUp, throw
 * InvalidOperationException. GetCaCertificate instead builds a throwaway fetcher with no CA
 * certificate. It retries once with the controller's maximum API version when the supported
 * version is rejected.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Controller.Factory;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Utility.Json;
using OtpRequestInformation = Shared.Client.Logic.Components.UserAction.Types.Otp.OtpRequestInformation;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerCoreApi : IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ControllerFetcherFactory _factory;
        /// <summary>
        /// The current fetcher, where null means not initialized. ReinitializeFetcher replaces it
        /// and CleanUp nulls it, each after disposing the previous one.
        /// </summary>
        private IControllerFetcher _implementation;

        private readonly int _connectionTimeout;

        /// <summary>
        /// Always the factory's supported version. Initialize and the first GetCaCertificate
        /// attempt use it, while ReinitializeFetcher takes whatever version the caller passes.
        /// </summary>
        private int ApiVersionInUse => ControllerFetcherFactory.SupportedApi;

        public bool IsInitialized => _implementation != null;

        public ControllerCoreApi(int connectionTimeout)
        {
            _connectionTimeout = connectionTimeout;
            _factory = new ControllerFetcherFactory();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, ApiVersionInUse, caCertificate);
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            // The previous fetcher is disposed before its replacement is created.
            _implementation?.Dispose();

            _implementation = CreateFetcherImpl(controllerUrl, apiVersion, caCert);
        }

        /// <summary>
        /// A second call does nothing, because the field is already null.
        /// </summary>
        public void CleanUp()
        {
            if (_implementation != null)
            {
                _implementation.Dispose();
                _implementation = null;
            }
        }

        private void CheckInitialized()
        {
            if (_implementation == null)
            {
                throw new InvalidOperationException("Controller API is not initialized");
            }
        }

        #region Private

        private IControllerFetcher CreateFetcherImpl(ControllerUrl controllerUrl, int apiVersion, string caCert)
        {
            // Every fetcher, including the temporary ones built in GetCaCertificate, gets the
            // connection timeout given to the constructor.
            return _factory.CreateControllerFetcher(apiVersion, controllerUrl, caCert, _connectionTimeout);
        }

        #endregion

        #region IControllerFetcher API

        /// <summary>
        /// Requires initialized API instance
        /// </summary>
        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            CheckInitialized();

            return _implementation.GetNextCaCertificate(claimsToken);
        }

        /// <summary>
        /// Does not require API instance ready for use.
        /// </summary>
        /// <param name="controllerUrl">Controller URL is given in here, because this is called when a new controller is registered and the instance is not initialized yet.</param>
        /// <returns></returns>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            // If the supported version is rejected as incompatible, the request is repeated once
            // with the exception's MaxVersion, and a second failure propagates. For example, a
            // supported version of 3 rejected with MaxVersion 2 is retried at version 2.
            try
            {
                return GetCaCertificate(controllerUrl, ApiVersionInUse);
            }
            catch (ControllerApiVersionIncompatibleException ex)
            {
                return GetCaCertificate(controllerUrl, ex.MaxVersion);
            }
        }

        /// <summary>
        /// Does not require API instance ready for use.
        /// </summary>
        private string GetCaCertificate(ControllerUrl controllerUrl, int apiVersion)
        {
            // A null CA certificate is passed because the certificate is what is being fetched.
            // The using block disposes the temporary fetcher, and _implementation is left
            // untouched.
            using (var tempController = CreateFetcherImpl(controllerUrl, apiVersion, null))
            {
                return tempController.GetCaCertificate();
            }
        }

        /// <summary>
        /// Requires initialized API instance
        /// </summary>
        public List<IdentityProvider> GetProviderNames()
        {
            CheckInitialized();

            // ControllerApi.FindIdentityProviderByName searches the returned list by exact name.
            return _implementation.GetProviderNames();
        }

        public IdentityProvider GetIdentityProviderByName(string name)
        {
            CheckInitialized();

            return _implementation.GetProviderByName(name);
        }

        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            CheckInitialized();

            return _implementation.GetProviderById(id);
        }

        public string SignVpnCertificate(ClaimsToken token, string rsaPublicKey)
        {
            CheckInitialized();

            // The public key string is passed through unchanged; this is the signing step the
            // certificate provider reaches through IVpnCertificateFetcher.
            return _implementation.SignVpnCertificate(token, rsaPublicKey);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            CheckInitialized();

            // Called from ControllerApi's device claims callback with the claims token of the
            // authentication response that listed the scripts.
            return _implementation.DownloadScripts(claimsToken, scriptsToDownload);
        }

        /// <summary>
        /// Authenticate with the given identity provider and claims token.
        /// </summary>
        /// <returns>New claims token.</returns>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            CheckInitialized();

            // ControllerApi.UpdateClaimsToken passes a null cookie when none is stored for the
            // key.
            return _implementation.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
        }

        /// <summary>
        /// Refresh a (possibly expired) claims token.
        /// </summary>
        /// <param name="claimsToken">The claims token that needs to be refreshed</param>
        /// <returns>Refreshed claims token.</returns>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            CheckInitialized();

            return _implementation.RefreshClaimsToken(claimsToken);
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            CheckInitialized();

            // ControllerApi.ValidateEnterPassword stores the returned token when it is not null
            // and treats null as an internal error.
            return _implementation.GetEnterPasswordClaimsToken(claimsToken, info);
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            CheckInitialized();

            // The Otp field of info may hold a password or the literal "push", as set by
            // ControllerApi.ValidateOtp.
            return _implementation.GetOtpAuthenticationClaimsToken(claimsToken, info);
        }

        /// <summary>
        /// On-board a device by validating a OTP.
        /// </summary>
        /// <param name="provider">Identity provider for authentication</param>
        /// <param name="otp">One-time pin.</param>
        /// <param name="radiusState">Radius challenge state from an on-boarding OTP initialization.</param>
        /// <param name="timeout">Controller-side timeout for the second leg</param>
        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string radiusState, int timeout)
        {
            CheckInitialized();

            // Returns a full AuthenticationResponse, the same type that
            // ControllerApi.HandlePostAuthentication accepts.
            return _implementation.OnBoardWithOtp(provider, deviceInfo, otp, radiusState, timeout);
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            CheckInitialized();

            // The password is null for providers that are not CredentialProvider, as passed by
            // ControllerApi.InitializeOtpSeed.
            return _implementation.InitializeOtpSeed(claimsToken, providerId, password);
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            CheckInitialized();

            // Takes no claims token, only the provider and device info.
            return _implementation.InitializeOnBoardingOtpSeed(provider, deviceInfo);
        }
        #endregion

        #region IControllerFetcher VPN API

        /// <summary>
        /// Evaluating claim request for entitlements
        /// </summary>
        /// <returns>EntitlementTokens.</returns>
        /// <exception cref="HttpException">Request failed</exception>
        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            CheckInitialized();

            // ControllerApi.UpdateEntitlementTokens stores the result only when it holds at least
            // one token.
            return _implementation.Authorize(claimsToken, untrustedClaimsToken);
        }
        #endregion
    }
}
