/*
 * Calls the controller's REST endpoints through one RestFetcher and turns the replies into client
 * types. Each public method builds a request contract and sends it through the private Get or Post
 * helper, along with the raw Token of the given claims token; no token is sent when the claims
 * token is null. The reply is then converted with TokenParser or one of the static To* helpers.
 * Both helpers turn an HttpNotAcceptableException into a ControllerApiVersionIncompatibleException
 * and let every other exception pass. Dispose disposes the fetcher, so the fetcher passed in is
 * owned by this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// The controller's REST API, version 4.
    /// </summary>
    public class ControllerFetcher : IControllerFetcher
    {
        /// <summary>
        /// The REST client that every request goes through; it is released by Dispose.
        /// </summary>
        private readonly RestFetcher _fetcher;

        public ControllerFetcher(RestFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        /// <summary>
        /// Builds the provider's authentication contract for this device, attaches the on-boarding
        /// cookie and posts it to /login. The reply must not be null, because
        /// ToAuthenticationResponse reads its fields directly.
        /// </summary>
        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            var contract = provider.CreateAuthenticationContract(deviceInfo);
            contract.OnBoardingCookie = onBoardingCookie;
            return ToAuthenticationResponse(Post<AuthenticationResponseContract>("/login", contract, claimsToken));
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            // Posts no body; the current claims token alone authenticates the refresh. The result
            // is null when the reply, or its ClaimsToken string, is null or empty.
            return ParseClaimsToken(Post<AuthenticationResponseContract>("/login/refresh", null, claimsToken));
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken = null)
        {
            // The untrustedClaimsToken member is null when no untrusted token is given; otherwise
            // TokenParser builds its request form.
            var contract = new
            {
                untrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken)
            };
            return TokenParser.ParseAuthorizationData(Post<AuthorizationResponseContract>("/authorization", contract, claimsToken));
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            // No claims token is sent; the provider's authentication contract is the only input. A
            // missing reply or an unknown seed type comes back as NoSeed.
            return ToOtpSeed(Post<OtpInitializationResponseContract>("/login/otp/initialize", provider.CreateAuthenticationContract(deviceInfo), null));
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            // The provider id goes out as a Guid string, next to the user's password.
            var contract = new OtpInitializeRequestContract { UserPassword = password, ProviderId = providerId.ToString() };
            return ToOtpSeed(Post<OtpInitializationResponseContract>("/claims-token/otp/initialize", contract, claimsToken));
        }

        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout = 0)
        {
            var contract = provider.CreateAuthenticationContract(deviceInfo);
            // The RADIUS state from an earlier challenge is sent along with the code; when it is
            // null, OnBoardingOtp leaves it out of the request.
            contract.Otp = new OnBoardingOtp { Otp = otp, State = onBoardingRadiusState };
            // extraTimeout is passed to the fetcher unchanged.
            return ToAuthenticationResponse(Post<AuthenticationResponseContract>("/login/otp", contract, null, extraTimeout));
        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            // A non-null State marks the reply to a RADIUS challenge, so the RadiusOtpContract
            // variant carries that state back; otherwise a plain OtpContract is sent. Both then
            // get the same code, claim suffix and provider id.
            var contract = info.State != null ? new RadiusOtpContract { State = info.State } : new OtpContract();
            contract.Otp = info.Otp;
            contract.ClaimSuffix = info.RemedyProperties.ClaimSuffix;
            contract.ProviderId = info.RemedyProperties.ProviderId;
            // info.Timeout becomes the fetcher's extra timeout for this request.
            return ParseClaimsToken(Post<AuthenticationResponseContract>("/claims-token/otp", contract, claimsToken, info.Timeout));
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            var providerId = info.RemedyProperties.ProviderId;
            // An unset provider id (Guid.Empty) is sent as null instead of as a Guid string.
            var contract = new EnterPasswordContract
            {
                SamlResponse = info.SamlToken,
                Password = info.Password,
                SignedData = info.SignedData,
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                ProviderId = providerId == Guid.Empty ? null : providerId.ToString()
            };
            return ParseClaimsToken(Post<AuthenticationResponseContract>("/claims-token/password", contract, claimsToken));
        }

        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            // Returns the signed certificate's PEM text, or null when the reply is null.
            return Post<CertificateContract>("/certificate/sign", new PublicKeyContract { PublicKey = publicKey }, claimsToken)?.CertificatePem;
        }

        public string GetCaCertificate()
        {
            // Fetched without a claims token; the result is null when the reply is null.
            return Get<CertificateContract>("/certificate-authority", null)?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            // Unlike GetCaCertificate, this request carries the claims token.
            return Get<CertificateContract>("/certificate-authority/next", claimsToken)?.Certificate;
        }

        public List<IdentityProvider> GetProviderNames()
        {
            // A null reply or a null Data list gives an empty list, so callers never receive null
            // here.
            var providers = Get<ProviderNamesContract>("/identity-providers/names", null)?.Data ?? new List<ProviderNameObject>();
            // Providers that the conversion turns into null are dropped.
            return providers.Select(ToIdentityProvider).Where(provider => provider != null).ToList();
        }

        public IdentityProvider GetProviderByName(string name)
        {
            // The name is percent-escaped as one path segment, so "My IdP" is requested as
            // /identity-providers/names/My%20IdP, and a slash inside a name cannot split the path.
            return GetProvider("/identity-providers/names/" + Uri.EscapeDataString(name));
        }

        public IdentityProvider GetProviderById(Guid id)
        {
            // The Guid is formatted in its default hyphenated form.
            return GetProvider("/identity-providers/" + id);
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            var contract = new { names = scriptsToDownload.ToList() };
            return Post<DeviceScriptFilesContract>("/device-scripts/download", contract, claimsToken)?.Data ?? new List<DeviceScriptFileContract>();
        }

        public void Dispose()
        {
            _fetcher.Dispose();
        }

        /// <summary>
        /// Treats a not-found error as "no such provider" and returns null; every other exception
        /// propagates to the caller.
        /// </summary>
        private IdentityProvider GetProvider(string path)
        {
            try
            {
                var provider = Get<ProviderNameObject>(path, null);
                return provider == null ? null : ToIdentityProvider(provider);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends claimsToken?.Token, so a null claims token sends no token. Only
        /// HttpNotAcceptableException is translated; every other error passes through unchanged.
        /// </summary>
        private T Get<T>(string path, ClaimsToken claimsToken)
        {
            try
            {
                return _fetcher.Get<T>(path, claimsToken?.Token);
            }
            catch (HttpNotAcceptableException e)
            {
                throw ToApiVersionIncompatible(e);
            }
        }

        /// <summary>
        /// Works like Get, but also sends a request body and an extra timeout, which defaults to 0.
        /// </summary>
        private T Post<T>(string path, object contract, ClaimsToken claimsToken, int extraTimeout = 0)
        {
            try
            {
                return _fetcher.Post<T>(path, contract, claimsToken?.Token, extraTimeout);
            }
            catch (HttpNotAcceptableException e)
            {
                throw ToApiVersionIncompatible(e);
            }
        }

        private static ControllerApiVersionIncompatibleException ToApiVersionIncompatible(HttpNotAcceptableException e)
        {
            // An empty body gives an empty error contract; otherwise the body is parsed. The
            // parsed message is preferred, with the HTTP exception's message as the fallback. The
            // original exception and the error contract are passed along as well.
            var errorContract = string.IsNullOrEmpty(e.Body) ? new ControllerErrorContract() : ControllerErrorContract.TranslateControllerHttpBody(e.Body);
            return new ControllerApiVersionIncompatibleException(errorContract.Message ?? e.Message, e, errorContract);
        }

        private static IdentityProvider ToIdentityProvider(ProviderNameObject provider)
        {
            // The Id is not used; only the name, display name, type and redirect URL feed
            // CreateDefaultProviderFromType.
            return IdentityProvider.CreateDefaultProviderFromType(provider.Name, provider.DisplayName, provider.Type, provider.RedirectUrl);
        }

        private static ClaimsToken ParseClaimsToken(AuthenticationResponseContract contract)
        {
            // A null reply or an empty token string gives null; otherwise the string is parsed.
            return string.IsNullOrEmpty(contract?.ClaimsToken) ? null : TokenParser.ParseClaimsToken(contract.ClaimsToken);
        }

        private static AuthenticationResponse ToAuthenticationResponse(AuthenticationResponseContract contract)
        {
            // Each list that the reply may omit becomes an empty list, so AuthenticationResponse
            // gets no null list from these fields. The cookie, flags, warning and timeout pass
            // through as received.
            return new AuthenticationResponse(ParseClaimsToken(contract),
                contract.OnDemandClaims ?? new List<OnDemandClaimContract>(),
                contract.DeviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(),
                contract.OnBoardingCookie,
                contract.DnsServers ?? new List<string>(),
                contract.DnsSearchDomains ?? new List<string>(),
                contract.FipsEnabled,
                contract.BlockLocalDnsRequests,
                contract.PasswordWarning,
                contract.InactivityTimeoutMinutes);
        }

        private static IOtpSeed ToOtpSeed(OtpInitializationResponseContract contract)
        {
            // Dispatches on the Type string, which is case-sensitive. For example, "Push" gives a
            // PushOtp with the send-password flag and timeout, while "push", an unknown type or a
            // null reply all fall through to NoSeed.
            switch (contract?.Type)
            {
                case "Secret":
                    return new SecretOtp(contract.Secret, contract.Barcode, contract.OtpAuthUrl);
                case "Radius":
                    return new RadiusChallenge(contract.ResponseMessage, contract.State, contract.Timeout);
                case "Push":
                    return new PushOtp(contract.SendPassword, contract.Timeout);
                case "Fido2":
                    return new FIDO2Otp(contract.Challenge, contract.IsRegistrationFlow);
                default:
                    return new NoSeed();
            }
        }
    }
}
