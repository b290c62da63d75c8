/*
 * Client calls to the controller: authenticate and onboard, optionally with OTP; refresh and
 * authorize claims tokens; complete OTP and password remedies; sign VPN certificates; fetch CA
 * certificates; look up identity providers; and download device scripts. Most calls take the
 * current ClaimsToken and return a new token or data, and the fetcher is IDisposable.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IControllerFetcher : IDisposable
    {
        AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie); 
        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
        /// <summary>
        /// untrustedClaimsToken defaults to null, so authorization can be requested with the claims
        /// token alone.
        /// </summary>
        AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null);
        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
        /// <summary>
        /// extraTimeout is optional and defaults to 0. The RADIUS state string travels with the
        /// OTP.
        /// </summary>
        AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0);
        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
        /// <summary>
        /// This takes no controller URL, unlike ICaCertificateFetcher.GetCaCertificate.
        /// </summary>
        string GetCaCertificate();
        string GetNextCaCertificate(ClaimsToken claimsToken);
        List<IdentityProvider> GetProviderNames();
        IdentityProvider GetProviderByName(string name);
        IdentityProvider GetProviderById(Guid id);
        /// <summary>
        /// Has the shape of the download function that
        /// IUntrustedClaimsHandler.RunDeviceClaimsUpdate expects, once the claims token is bound.
        /// </summary>
        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    }
}
