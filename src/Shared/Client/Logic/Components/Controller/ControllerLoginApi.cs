/*
 * Drives a client login against a controller. InitializeController first stores the controller
 * URL, sets up the API with the controller's CA certificate, checks a newly retrieved certificate
 * against the expected fingerprint and resolves the identity provider. Login then runs three
 * dependent steps in order: a claims token, then entitlement tokens, then a VPN certificate. When
 * the controller asks for an on-boarding OTP, Login throws OnBoardingOtpException and
 * LoginWithOnBoardingOtp continues from there. The controller URL and identity provider fields are
 * shared by all steps and checked by IsOperationValid, and lower-level network, HTTP, certificate
 * and parsing errors are turned into ErrorMessageException with a display message.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLoginApi : IControllerLoginApi
    {
        // The login process is:
        // 1 - Request to identityProvider configured in the controller. Request a token to the controller.
        // 2 - Submit the token got from the external provider to the controller so it can exchange it to the claims.
        // 3 - Request the claims to the controller with the controller token retrieved in the previous step.
        // 4 - Get the entitlement tokens which is going to have the configured claims filled by the user and provider.
        // 5 - Get vpn certificate using controller authentication token.

        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set by Login from LoginData, not by InitializeController, which only returns the
        /// provider through its out parameter. The on-boarding, entitlement and VPN steps read it
        /// and require it through IsOperationValid(true). CleanLoginTokens leaves it in place,
        /// while CleanUp clears it together with the controller URL.
        /// </summary>
        private IdentityProvider _identityProvider;

        private readonly ControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceInfo _deviceInfo;

        public ControllerLoginApi(
            ControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            DeviceInfo deviceInfo)
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Drops the claims token, the authorization data and the certificate provider's login
        /// tokens so a failed login leaves no partial token set. The controller URL and identity
        /// provider are kept, so a following LoginWithOnBoardingOtp can still pass its guard.
        /// </summary>
        private void CleanLoginTokens()
        {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Throws InvalidOperationException when no controller URL is set. With checkAll it also
        /// throws when no identity provider is set. Login passes false because it assigns the
        /// identity provider itself right after the check.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Needs both fields plus an initialized controller API. InitializeController alone does
        /// not assign the identity provider field, so a Login call is also needed before this
        /// returns true.
        /// </summary>
        public bool IsControllerInitialized()
        {
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// The steps run in order: SetNewController assigns the URL and initializes the API, then
        /// the fingerprint is checked, then the provider is looked up. A null newCertificate (none
        /// retrieved, or dropped during CA migration) skips the fingerprint comparison. The
        /// comparison is plain string equality, so caFingerprint must have exactly the format
        /// GetCertificateFingerprintSha256 returns.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl,
            string caFingerprint,
            string identityProviderName,
            out IdentityProvider identityProvider,
            out string newCertificate)
        {
            SetNewController(controllerUrl, out newCertificate);
            if (newCertificate != null)
            {
                if (OpenSslProvider.GetCertificateFingerprintSha256(newCertificate) != caFingerprint)
                {
                    Log.Info("CA fingerprint does not match the one from the URL.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // FetchIdentityProvider throws instead of returning null, so the out value is non-null
            // whenever this method returns.
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info("Identity Provider " + identityProviderName + " found.");
        }

        /// <summary>
        /// The URL field is assigned before any request, so it already points at the new controller
        /// even when this method throws. The API is initialized with the freshly retrieved
        /// certificate or, when none came back, the stored CaCertificate. If that initialization
        /// rejects the certificate, MigrateNextCaCertificate is tried and newCertificate becomes
        /// null, so the caller skips its fingerprint check. The outer catches map incompatible API
        /// versions, rejected certificates, HTTP errors and IOException to display messages.
        /// </summary>
        private void SetNewController(
            ControllerUrl controllerUrl,
            out string newCertificate)
        {
            _controllerUrl = controllerUrl;

            Log.Debug($"HostInfo '{controllerUrl}'");
            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);
                try
                {
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // We got the certificate from a trusted source so we don't accept the next one if any.
                    newCertificate = null;

                    // There is another reason why this exception could be thrown. It could be because we are trying
                    // to connect to an old controller without a "next" certificate. To have backwards compatibility, retrieve the old
                    // "ca" certificate and retry the initialization of the API.
                    if (!_controllerApi.MigrateNextCaCertificate(controllerUrl))
                    {
                        // Controller ca does not match the user's.
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                // The inner catch handles this exception when Initialize throws it, so one
                // arriving here comes from RetrieveCaCertificate or from MigrateNextCaCertificate
                // inside the inner catch.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // Example: an HTTP 404 here yields NotAController, while a 503 yields
                // InternalError.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval."
                    + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Looks the name up first as a provider name and then, if that gives null, as a display
        /// name. A null from both raises InvalidIdentityProvider. HTTP failures are mapped with the
        /// same 500 threshold as in SetNewController.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                var provider = _controllerApi.FindIdentityProviderByName(identityProviderName);
                if (provider == null)
                {
                    provider = _controllerApi.FetchIdentityProviderByDisplayName(identityProviderName);
                    if (provider == null)
                    {
                        Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                        throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                    }
                }

                return provider;
            }
            catch (HttpException e)
            {
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval."
                          + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        // Login method:
        // 1 - Authenticate a user against a controller
        // 2 - Get entitlement token
        // 3 - Get vpn certificate
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Only the URL is required here, since the identity provider comes from loginData on
            // the next line. The later steps call IsOperationValid(true).
            IsOperationValid();

            // Stored before the try so the SeeOther handler and the later steps use this login's
            // provider. It also lets LoginWithOnBoardingOtp find the provider after an
            // OnBoardingOtpException.
            _identityProvider = loginData.IdentityProvider;
            Log.Info("Logging in using '" + _identityProvider.Name + "'.");

            try
            {
                // Each step depends on tokens produced by the one before, so the order must stay.
                // Any failure leaves through the catch clauses below.
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ErrorMessageException)
            {
                // Already carries a user-facing message, so only the tokens are cleared before it
                // is rethrown unchanged.
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (HttpSeeOtherException e)
            {
                // The redirect location is given to the identity provider through SeeOther before
                // the tokens are dropped and the exception is rethrown to the caller.
                Log.Info("Redirection to an external identity provider is received. URL: " + e.Location);
                _identityProvider.SeeOther(e.Location);
                CleanLoginTokens();
                throw;
            }
            catch (OnBoardingOtpException)
            {
                // The OTP message and username travel in the exception. LoginWithOnBoardingOtp
                // continues from here and relies on the identity provider field, which this
                // handler leaves set.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                // Reached when LoginController's CA migration fails or when the entitlement or VPN
                // step rejects the certificate, since neither of those steps catches it. The
                // message is passed to the user unchanged.
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Requires both the URL and the identity provider, so Login must have set the provider
        /// first. canceled is passed by reference to LoginControllerOnBoarding, which reads it only
        /// after the OTP request has returned. On success it runs the same entitlement and VPN
        /// steps as Login.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled)
        {
            IsOperationValid(true);

            try
            {
                LoginControllerOnBoarding(loginData.OnBoardingOtpSeed, otp, ref canceled);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Clears the certificate provider's login tokens, then asks the controller for a claims
        /// token with the identity provider. A password warning in the response is added as a
        /// consumable on loginData. For Login, HttpNotAcceptableException becomes
        /// ApiVersionIncompatibleException, HttpUnauthorizedException becomes the caller's
        /// AuthenticationFailed text, HttpPreconditionFailedException becomes an on-boarding
        /// outcome and other HTTP errors become InternalError. Connection, crypto, argument and
        /// JSON errors are wrapped in ErrorMessageException.
        /// </summary>
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            _certificateProvider.CleanLoginTokens();

            try
            {
                var response = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);

                if (response.PasswordWarning != null)
                {
                    loginData.Consumables.Add(
                        new PasswordWarningConsumable(response.PasswordWarning.Message, response.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                // We got the certificate from a trusted source so we don't accept the next one if any.
                // There is another reason why this exception could be thrown. It could be because we are trying
                // to connect to an old controller without a "next" certificate. To have backwards compatibility, retrieve the old
                // "ca" certificate and retry the initialization of the API.
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl))
                {
                    // Controller ca does not match the user's.
                    throw;
                }
                // Retries the claims request once after a successful migration. An exception from
                // this retry skips the sibling catch clauses and reaches Login directly.
                _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
            }
            catch (HttpSeeOtherException)
            {
                // Rethrown as is so Login can give the redirect location to the identity provider.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                // Login maps this to ApiIncompatibleError and clears the tokens.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Connection to controller '{_controllerUrl}' during login has failed."
                    + $" Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                // The shown text comes from the displayMessages argument given to Login, not from
                // DisplayMessages.
                Log.Warn($"Authentication to '{_controllerUrl}' failed on first login.");
                Log.Warn($"{authenticationDisplayMessage.AuthenticationFailed}");
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // The error body decides between the OTP path and a plain on-boarding failure.
                // When OtpRequired is set, the OTP message and username go into
                // OnBoardingOtpException, which Login rethrows after clearing tokens.
                var response = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (response.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = response.OtpMessage,
                        Username = response.Username,
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. "
                    + response.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during login has been rejected."
                    + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// For a push seed with SendPassword and a credential provider, the password replaces the
        /// given otp. The RADIUS state and a timeout go with the request. After success, only the
        /// on-boarding cookie is stored when the user canceled and a cookie key exists. Otherwise
        /// the full response is handled and the provider's token is discarded.
        /// </summary>
        private void LoginControllerOnBoarding(IOtpSeed seed, string otp, ref bool canceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                if (seed is PushOtp push && push.SendPassword
                    && _identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                var challenge = seed as RadiusChallenge;
                // For a seed that is not a RadiusChallenge the state is null, and for one that is
                // not an OtpSeedWithTimeout the timeout is 0.
                var response = _controllerApi.CoreApi.OnBoardWithOtp(_identityProvider, _deviceInfo, otp, challenge?.State,
                    (seed as OtpSeedWithTimeout)?.Timeout ?? 0);

                // Built from the stored CA, provider and device. It is null when the provider
                // yields an empty user section, and then the canceled branch is skipped, so the
                // response is handled even after a cancel.
                var onBoardingCookieKey =
                    ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                        _certificateProvider.CaCertificate,
                        _identityProvider,
                        _deviceInfo);

                if (canceled && onBoardingCookieKey != null)
                {
                    /*
                     * The on-boarding OTP is asked in parallel with the authentication request so it might happen that
                     * the user cancels the OTP prompt but the OTP on-boarding succeeds. We want to avoid having to
                     * on-board again by just storing the returned on-boarding cookie. We want to discard the token though.
                     */
                    Log.Info("On-boarding with OTP succeeded "
                        + "but the user had canceled the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, response.OnBoardingCookie);
                }
                else
                {
                    Log.Info("Successfully on-boarded with OTP.");
                    // The cookie key, possibly null, is passed on with the response.
                    _controllerApi.HandlePostAuthentication(response, onBoardingCookieKey);
                    /*
                     * It does no harm to use the token if the user canceled the OTP, the user simply weren't
                     * prompted with the final password dialog.
                     */
                    _identityProvider.DiscardToken();
                }
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (!(e is HttpPreconditionFailedException))
            {
                // Only a 401 body is parsed for a message, and other statuses leave it null.
                // HttpPreconditionFailedException is excluded by the filter and leaves this method
                // unchanged.
                string message = null;
                if (e.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    message = Serializer.ToObject<ControllerErrorContract>(e.Body).Message;
                }

                // With a non-empty RADIUS state, a 401 or 500 raises RadiusReinitializeException
                // with the parsed message instead of the generic OTP error. Other statuses fall
                // through.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State))
                {
                    if (e.StatusCode == (int)HttpStatusCode.Unauthorized || e.StatusCode == (int)HttpStatusCode.InternalServerError)
                    {
                        throw new RadiusReinitializeException(e, message);
                    }
                }

                Log.Error(
                    "Request to controller during on-boarding OTP authentication has been rejected."
                    + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // Example: a push seed with an invalid-input status gives
                // AdditionalAuthenticationFailed, and a seed that is neither push nor FIDO2 gives
                // InvalidOtp. Any status that is not invalid input gives InternalError. The parsed
                // 401 message is attached when present.
                bool isInvalidOtp = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, isInvalidOtp),
                    message);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Needs both fields set. Fetches entitlement tokens with the token from the claims step.
        /// At least one token counts as authorized and attaches the message of the day, while zero
        /// tokens raises NoEntitlementToken. HttpLicenseException is caught before the general
        /// HttpException clause and shown as LicenseError, and other HTTP errors show the exception
        /// message.
        /// </summary>
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                // Using the retrieved token to be able to get the entitlements
                var authorizationData = _controllerApi.UpdateEntitlementTokens();

                if (authorizationData.Tokens.Count > 0)
                {
                    // The user is authorized
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    ParseMotd(loginData, authorizationData);
                    return;
                }

                Log.Info("No entitlement token could be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Retrieving new entitlement token from '{_controllerUrl}' during login has failed."
                    + $" Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected."
                    + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// A null or empty message adds nothing. Otherwise one full-screen consumable is added to
        /// loginData.
        /// </summary>
        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }
        }

        /// <summary>
        /// Needs both fields set. A false result from UpdateVpnCertificate becomes LoginFailed, and
        /// connection or HTTP errors carry the exception message.
        /// </summary>
        private void UpdateVpnToken()
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Updating vpn certificate.");
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                    return;
                }

                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed."
                    + " Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected."
                          + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Passes the current fields without the IsOperationValid guard, so either may still be
        /// null when called before InitializeController or Login.
        /// </summary>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerApi.InitializeOnBoardingOtpSeed(_controllerUrl, _deviceInfo, _identityProvider);
        }

        /// <summary>
        /// After this, IsControllerInitialized returns false, and Login and LoginWithOnBoardingOtp
        /// throw InvalidOperationException until InitializeController sets a URL again.
        /// </summary>
        public void CleanUp()
        {
            CleanLoginTokens();

            _controllerUrl = null;
            _identityProvider = null;

            _controllerApi.CleanUp();
        }
    }
}
