/*
 * Wraps a ControllerCoreApi with client-side state. It reads and writes on-boarding cookies and CA
 * certificates in secure storage, keeps claims and entitlement tokens in the token provider, and
 * holds the DNS, FIPS and inactivity settings taken from each authentication response. Controller
 * calls need the core API set up first through ReinitializeFetcher or MigrateNextCaCertificate.
 * Otherwise ControllerCoreApi throws InvalidOperationException, except in ValidateOtp and
 * ValidateEnterPassword, which check IsInitialized themselves. UpdateClaimsToken feeds its
 * response through HandlePostAuthentication, which stores the new claims token that
 * UpdateEntitlementTokens and UpdateVpnCertificate later read. The OTP and password methods
 * replace that token on success and turn connection and HTTP failures into user-facing messages.
 */
using System;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerApi : IRemedyActionHandler
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        /// <summary>
        /// Shared holder of the current claims token and authorization data.
        /// HandlePostAuthentication, ValidateOtp and ValidateEnterPassword replace the claims
        /// token, and most other methods here read it.
        /// </summary>
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// True once the core API holds a fetcher; CleanUp sets it back to false.
        /// </summary>
        public bool IsInitialized => CoreApi.IsInitialized;

        public ControllerCoreApi CoreApi { get; }

        /// <summary>
        /// Changed through UpdateFipsSettings, which raises OnFipsEnabledChanged only on a real
        /// change; CleanUp resets it to false without raising the event.
        /// </summary>
        public bool FipsEnabled { get; private set; }

        /// <summary>
        /// Starts as default(DnsSettings). UpdateDnsSettings replaces it only when the new value is
        /// not equal, and then fires OnDnsSettingsChanged.
        /// </summary>
        public DnsSettings DnsSettings { get; private set; }

        /// <summary>
        /// Copied from every authentication response in HandlePostAuthentication; CleanUp does not
        /// reset it.
        /// </summary>
        public int InactivityTimeoutMinutes { get; private set; }


        /// <summary>
        /// Does not require an api instance to be ready.
        /// </summary>
        public ControllerApi(ISecureStorage secureStorage, ICertificateProvider certificateProvider, ITokenProvider tokenProvider,
            IUntrustedClaimsHandler untrustedClaimsHandler, DeviceInfo deviceInfo, int connectionTimeout)
        {
            // Only the timeout is given here, so the core API has no fetcher and IsInitialized is
            // false until ReinitializeFetcher or MigrateNextCaCertificate runs.
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Disposes the fetcher and clears the untrusted claims, DNS and FIPS state without firing
        /// change events. Tokens in the token provider and InactivityTimeoutMinutes are left as
        /// they are.
        /// </summary>
        public void CleanUp()
        {
            CoreApi.CleanUp();

            _untrustedClaimsHandler.CleanUp();

            DnsSettings = default(DnsSettings);
            FipsEnabled = false;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            // Reads the certificate provider's current CA certificate on each call, so after
            // MigrateNextCaCertificate a rebuilt fetcher trusts the migrated certificate.
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public IdentityProvider FindIdentityProviderByName(string name)
        {
            // The core API is asked for the provider list on every call, and the name must match
            // exactly. List.Find returns null when no entry matches.
            return CoreApi.GetProviderNames()
                .Find(idp => idp.Name == name);
        }

        public IdentityProvider FetchIdentityProviderByDisplayName(string name)
        {
            return CoreApi.GetIdentityProviderByName(name);
        }

        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Authenticates with the given provider, sending the current claims token and any stored
        /// on-boarding cookie. It then hands the response to HandlePostAuthentication with the same
        /// cookie key, so a newly issued cookie is stored under that key.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");
            // The key can be null. In that case no cookie is looked up, and
            // HandlePostAuthentication derives a key from the username in the response instead.
            var onBoardingKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider, _deviceInfo);

            string onBoardingCookie = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored cookie is turned into null, so the request carries no cookie
                    // rather than an empty one.
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationResult = CoreApi.GetClaimsToken(provider,
                _deviceInfo, _tokenProvider.ClaimsToken, onBoardingCookie);

            var postAuthenticationResponse = HandlePostAuthentication(authenticationResult, onBoardingKey);

            // Runs only after the response has been handled; if GetClaimsToken or
            // HandlePostAuthentication throws, the provider's token is not discarded.
            provider.DiscardToken();

            return postAuthenticationResponse;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            // Sends both the claims token and the untrusted device claims token. A result with
            // zero tokens is returned to the caller but not stored, so the token provider keeps
            // its previous authorization data.
            var authorizationData = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                foreach (var site in authorizationData.SiteEntitlements)
                {
                    Log.Info($"Entitlements for '{site.Name}': " + 
                        string.Join(", ", site.Entitlements.Select(e => e.Name)));
                }
                _tokenProvider.AuthorizationData = authorizationData;
            }

            return authorizationData;
        }

        /// <summary>
        /// Requires valid claims token
        /// </summary>
        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"Retrieving VPN certificate.");

            // The null-conditional read makes a missing claims token behave like an empty
            // distinguished name: either one marks the claims token as expired and returns false
            // without contacting the controller.
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            // Reached only when a distinguished name exists, which RetrieveVpnCertificate reads
            // again without a null check.
            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn($"{nameof(RetrieveVpnCertificate)} failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires valid claims token
        /// </summary>
        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name ties the certificate to both the user's distinguished name and the
            // controller host.
            var certificateStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            // This core API is passed as the fetcher that gets the certificate signed, together
            // with the claims token and the secure storage where it is kept.
            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken, _secureStorage, certificateStorageName);
        }

        /// <summary>
        /// Applies a successful authentication response in this order: store any new on-boarding
        /// cookie, carry over any password warning, replace the claims token, update DNS, FIPS and
        /// inactivity settings, then start the device claims update. The returned object holds only
        /// the password warning, which stays null when the response had none.
        /// </summary>
        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse, string onBoardingKey)
        {
            if (onBoardingKey == null)
            {
                // A key is derived from the username in the new claims token when the caller
                // supplied none. The result can still be null, and then a received cookie is not
                // stored.
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, 
                    authenticationResponse.ClaimsToken.Info.Username, _deviceInfo);
            }

            var postAuthenticationResponse = new PostAuthenticationResponse();
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info($"A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info($"Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationResponse.ClaimsToken.Info}], On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], "
                     + $"Device Scripts: [{authenticationResponse.DeviceScriptChecksums.ToArrayString()}]");
            // From here on, UpdateEntitlementTokens, UpdateVpnCertificate and the OTP and password
            // exchanges use this token.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;

            UpdateDnsSettings(authenticationResponse);

            UpdateFipsSettings(authenticationResponse.FipsEnabled);

            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            // The download callback is authenticated with the claims token from this response. It
            // fetches only the scripts the handler asks for, and whether and when the handler
            // calls it is up to the handler.
            _untrustedClaimsHandler.RunDeviceClaimsUpdate(authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                scriptsToDownload => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken, scriptsToDownload));

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Returns false and sets the forced update to NoUpdate when no next CA certificate is
        /// stored for the host. Otherwise it rebuilds the fetcher to trust the next certificate,
        /// moves on-boarding storage from the old certificate's prefix to the new one, makes the
        /// next certificate current and requests a VPN certificate update.
        /// </summary>
        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            /* If a synchronous request to the controller failed during tls (not because of inappropriate SSL
             * configuration, but because an invalid certificate was received), then try with the old CA cert if exists.
             * The reason why in this case the requests don't fail on the other certificate errors, is because
             * when the user had to add the CA certificate, then the user obviously had a connection to the controller.
             * So the certificates associated with that connection are trusted.
             * When this asynchronous request fails, then there is something else that broke. 
             */
            Log.Info(
                $"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. " +
                $"Trying the next CA certificate stored in the system.");
            string nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (nextCaCertificate == null)
            {
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");

                return false;
            }

            // Initialize disposes the current fetcher and builds one for the factory's supported
            // API version that trusts nextCaCertificate.
            CoreApi.Initialize(controllerUrl, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");
            // The old prefix must be computed before CaCertificate is overwritten below, because
            // it comes from the certificate still in use.
            string oldOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            string nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldOnBoardingPrefix, nextOnBoardingPrefix);

            _certificateProvider.CaCertificate = nextCaCertificate;
            // After a switch a VPN certificate update is requested; the path with no next
            // certificate sets NoUpdate instead.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        /// <summary>
        /// Returns true only when the controller produced a seed. A null seed, an IOException or an
        /// HttpException all return false with otpSeed null; any other exception propagates.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            otpSeed = null;

            try
            {
                // The password is sent only for a CredentialProvider; any other provider sends
                // null.
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null) return true;
            }
            catch (System.IO.IOException ex)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {ex.Message}");
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Unlike InitializeOtpSeed, this throws on failure. Connection errors keep their own
        /// message for the user, while rejected requests show the generic internal error.
        /// controllerUrl is used only in the log messages.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed(ControllerUrl controllerUrl, DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info($"Initializing on-boarding OTP seed.");

            try
            {
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            }
            catch (System.IO.IOException ex)
            {
                Log.Error($"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization has failed. Reason: {ex.Message}");
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                Log.Error($"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Exchanges an OTP for a new claims token and stores it, unless canceled is true once the
        /// request returns; in that case the token is dropped. Failures surface as
        /// ErrorMessageException, or as RadiusReinitializeException when a RADIUS state is present
        /// and the status is 401 or 500.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // With SendPassword set, the OTP field is overwritten with a CredentialProvider's
            // password, or with the literal "push" for any other provider.
            if (info.SendPassword)
            {
                switch (identityProvider)
                {
                    case CredentialProvider credentialProvider:
                        info.Otp = credentialProvider.Credentials.Password;
                        break;
                    default:
                        info.Otp = "push";
                        break;
                }
            }

            try
            {
                ClaimsToken claimsToken = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);

                // Checked only after the call, so a cancelled OTP still reaches the controller and
                // only the result is thrown away.
                if (canceled)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + " " +
                        "but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    // A null token without an HTTP error is reported as an internal error.
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (System.IO.IOException ex)
            {
                Log.Error("Connection to controller during OTP authentication has failed. Reason: " + ex.Message);
                throw new ErrorMessageException(ex.Message);
            }
            catch (HttpException ex)
            {
                string body = null;
                // Only a 401 body is parsed as a ControllerErrorContract. Its Message becomes the
                // detail text passed on with the exception thrown below.
                if(ex.StatusCode == 401)
                {
                    //extract error message from json body
                    ControllerErrorContract errorMsg = 
                        Serializer.ToObject<ControllerErrorContract>(ex.Body);
                    body = errorMsg.Message;
                }

                // For example, State set with status 500 is raised as RadiusReinitializeException
                // without logging. State null with status 401 falls through to the generic OTP
                // message, carrying the parsed body.
                if (info.State != null && (ex.StatusCode == 401 || ex.StatusCode == 500))
                {
                    throw new RadiusReinitializeException(ex, body); 
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                bool isHttpErrorInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode);
                // The user message depends on whether push or FIDO2 was used and on whether the
                // status counts as invalid input.
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpErrorInvalidInput), body);
            }
        }

        /// <summary>
        /// Authenticate with a password, a SAML token or signed data.
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Success</returns>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            // HTTP and connection errors do not throw here: they return false with errorMessage
            // set. On success errorMessage stays null.
            errorMessage = null;

            // Checked up front, so an uninitialized core API gives a connection error message
            // rather than InvalidOperationException.
            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                ClaimsToken claimsToken = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " + info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }
                else
                {
                    errorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
            }
            catch (HttpException ex)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                    $"Reason: (HTTP {ex.StatusCode}) {ex.Message}");

                string message = DisplayMessages.InternalError;
                // For invalid-input statuses the message follows the credential type in order: a
                // non-empty SAML token first, then signed data, and otherwise the password. For
                // example, a request with both a SAML token and signed data gets SamlFailed. Other
                // statuses keep the internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(ex.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }
                errorMessage = new ErrorMessage(message);
            }
            catch (System.IO.IOException ex)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + ex.Message);
                // The raw IOException message is what the user sees.
                errorMessage = new ErrorMessage(ex.Message);
            }

            return false;
        }

        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            var dnsSettings = new DnsSettings(authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains, authenticationResponse.BlockLocalDnsRequests);
            // Relies on DnsSettings.Equals; the event fires only when that returns false, and
            // DnsSettings is replaced before the event is raised.
            if (!DnsSettings.Equals(dnsSettings))
            {
                DnsSettings = dnsSettings;
                OnDnsSettingsChanged?.Invoke();
            }
        }

        private void UpdateFipsSettings(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());

            // The event fires only on an actual change. For example, two responses that both have
            // FIPS on raise it once.
            if (FipsEnabled != fipsEnabled)
            {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }

        /// <summary>
        /// Both events are raised on the thread that is running HandlePostAuthentication.
        /// </summary>
        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;
        public event DnsSettingsChanged OnDnsSettingsChanged;
    }

    public static class ControllerCertificate
    {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            return $"{distinguishedName}@{controllerUrl.Url.Host}";
        }
    }
}
