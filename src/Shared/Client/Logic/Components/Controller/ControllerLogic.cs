/*
 * Keeps a client's session with a controller going by running one pass of a token-and-certificate
 * state machine each time a timeout expires. Process is called repeatedly with the current time.
 * It gates each pass on a timeout from TimeoutSettings.CreateBackoffTimeout and turns most
 * failures into log entries, a logout event, or a CA switch for the next pass. In a fixed order,
 * InternalProcess migrates the CA, schedules one token update, and initializes the fetcher. It
 * then refreshes or renews the claims token, fetches entitlement tokens, asks for a next CA
 * certificate and updates the VPN certificate. The steps share the private update status and the
 * validity flags on the token provider, and UI renewal re-enters through a callback that advances
 * that status.
 */
using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Types;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Manages initial on-boarding phase and subsequent request for entitlements.
    /// </summary>
    public class ControllerLogic
    {
        /// <summary>
        /// Limit on consecutive IOException or HttpException failures while an expired token is
        /// being updated by a non-service client, before OnLogout is raised.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;

        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Step of the update state machine; starts as NoUpdate, the enum's first member, and is
        /// changed by InternalProcess and by the token renewal callback.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;

        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        private readonly Timeout _controllerTimeout;
        /// <summary>
        /// Counts down on each tolerated failure and is reset only by a successful update or an
        /// unauthorized response, not by raising OnLogout.
        /// </summary>
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;

        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// When true, the retry catch clauses do not match, so IO and HTTP failures of token
        /// updates go straight to the handlers in Process and are only logged.
        /// </summary>
        private readonly bool _isService;
        /// <summary>
        /// Starts true so the first pass that has an initialized API and a claims token asks for
        /// the next CA certificate; set again after every successful claims token update.
        /// </summary>
        private bool _checkNextCaCertificate = true;

        /// <summary>
        /// Creates a controller logic representing a login session to a controller.
        /// </summary>
        /// <param name="isService">True if started as a service</param>
        public ControllerLogic(
            bool isService,
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            Status = LogicStatus.Working;

            // Initially, tokens are always valid. An expired token has to be acknowledged
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Event to notify the UI that we're switching back to login view, probably
        /// because the current access token has expired.
        /// </summary>
        public event LogoutDelegate OnLogout;

        /// <summary>
        /// Idle only after a pass finishes without an exception escaping InternalProcess; Working
        /// otherwise.
        /// </summary>
        public LogicStatus Status { get; private set; }

        /// <summary>
        /// Cleans up only the controller API; the token and certificate providers passed in are not
        /// touched.
        /// </summary>
        public void Dispose()
        {
            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            // Reset on every call, even when the timeout has not expired, so Idle is visible only
            // until the next call after a successful pass.
            Status = LogicStatus.Working;

            if (!_controllerTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Activated before the pass so that a pass ending in an exception waits for the
                // next timeout before retrying; a completed pass sets the behavior to Inactive.
                _controllerTimeout.ActivateTimeout(currentTime);
                InternalProcess(_controllerUrl, _identityProvider);
                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException cert)
            {
                // Rejections alternate the CA choice. If the next CA was in use, fall back to
                // NoUpdate; otherwise request NextCaCert so the next pass tries migrating. Three
                // failures in a row give NextCaCert, NoUpdate, NextCaCert.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try " +
                              $"with the old CA. Reason: {cert.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. " +
                              $"Reason: {cert.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException e)
            {
                // Unlike the handlers below, this one passes the failure on to the caller, wrapped
                // as an API version incompatibility.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (HttpPreconditionFailedException)
            {
                Log.Info($"On-boarding failure during claims token renewal at '{_controllerUrl}'. Will logout.");
                // Logs out with an on-boarding message; the token status and validity flags are
                // left as they are.
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError e)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
            }
            catch (HttpException e)
            {
                // Also receives HttpExceptions rethrown by the retry clauses in InternalProcess.
                // The more specific HTTP handlers must stay above it, because C# rejects a catch
                // of a derived type after its base.
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
            }
            catch (IOException e)
            {
                // Also receives IOExceptions rethrown by the retry clauses, and IO failures during
                // a claims token refresh, which that step does not catch.
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            }
            catch (FormatException ex)
            {
                Log.Error($"JSON parsing error. {ex}");
            }
        }

        private void InternalProcess(
            ControllerUrl controllerUrl,
            IdentityProvider selectedProvider)
        {
            // A successful migration marks the claims token Expired, so that when no other update
            // is pending the scheduling below plans a new claims token under the new CA.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert &&
                _controllerApi.MigrateNextCaCertificate(controllerUrl))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            }

            // Hands renewal to the UI. TokenRenewalOngoing is acted on by no step below, so passes
            // do nothing for tokens until the consumable's callback sets UpdateClaimsToken.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                // Change status scheduling token renewal. This status is changed after user clicks continue button
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                _userActionLifeCycleLogic.Consume(
                    new TokenRenewalConsumable(
                        () =>
                        {
                            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                        }));
            }

            // Only one update is scheduled at a time and a pending status is never overwritten
            // here. NeedsRefresh leads to a refresh; any other non-valid state leads to
            // interactive renewal when the provider needs the UI, else to a direct update.
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                }
                else if (selectedProvider.RequireUiAction)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                }
                else
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            // Entitlements are scheduled only when no claims token work is pending, so claims
            // handling always comes first.
            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid && _tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }

            // The pass ends right after initializing the fetcher; every later step also requires
            // an initialized API, so they start from the next pass.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");
                _controllerApi.ReinitializeFetcher(controllerUrl, Factory.ControllerFetcherFactory.SupportedApi);
                return;
            }
            else if (ShouldRefreshClaimsToken(_identityProvider))
            {
                // Any HTTP failure of the refresh sets UpdateClaimsToken, and
                // ShouldUpdateClaimsToken is checked right after, so a full update is tried in the
                // same pass.
                Log.Info("Refreshing claims token.");
                try
                {
                    var updatedClaimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                    Log.Info($"Refresh succeeded. Claims Token: [{updatedClaimsToken.Info}]");
                    // Success sets NoUpdate, so the entitlement step below does not run in this
                    // pass even if entitlements are not valid; they are scheduled on the next
                    // pass.
                    _tokenProvider.ClaimsToken = updatedClaimsToken;
                    _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                }
                catch (HttpNotFoundException)
                {
                    Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpUnauthorizedException)
                {
                    Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpException http)
                {
                    Log.Warn($"Unexpected HTTP response from the controller while refreshing the claims token. Reason: " + http.Message);
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            if (ShouldUpdateClaimsToken(_identityProvider))
            {
                try
                {
                    // On success the retries are reset and UpdateEntitlement is set, which the
                    // entitlement step runs in this same pass. The CA check is enabled again, and
                    // a null result tells the UI that renewal had no error.
                    PostAuthenticationResponse postAuthResponse = _controllerApi.UpdateClaimsToken(selectedProvider);

                    if (postAuthResponse.PasswordWarning != null)
                    {
                        // A password warning is passed to the UI without stopping the update.
                        _userActionLifeCycleLogic.Consume(
                            new PasswordWarningConsumable(
                                postAuthResponse.PasswordWarning.Message,
                                postAuthResponse.PasswordWarning.Expires));
                    }

                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                    _checkNextCaCertificate = true;
                    _userActionLifeCycleLogic.TokenRenewalResult(null);
                }
                catch (HttpUnauthorizedException)
                {
                    // Falls back to interactive renewal even for providers that do not require UI
                    // action; the next pass hands off to the UI.
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Warn($"Authentication to '{controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(_identityProvider.AuthenticationFailureMessage));
                }
                catch (ArgumentException argument)
                {
                    Log.Warn("Claims token update failed. " + argument.Message);
                    // Returns normally, so Process counts the pass as completed. The status stays
                    // UpdateClaimsToken and the entitlement and certificate steps are skipped.
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator + " (" + argument.Message + ")"));
                    return;
                }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is HttpSeeOtherException)
                {
                    Log
                        .Info(
                            $"Authentication to '{controllerUrl}' has been redirected to an external SAML provider "
                            + "while renewing claims token. Prompting user to re-authenticate.");
                    // The retry counter is left unchanged; the next pass asks the user to
                    // re-authenticate.
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(ex.Message));
                }
                catch (Exception e) when (!_isService && _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired
                    && (e is IOException || e is HttpException))
                {
                    // Only interactive clients with an expired claims token get here. With five
                    // retries, the fifth failure in a row brings the counter to 0 and raises
                    // OnLogout. The exception is still rethrown so Process logs it and the timeout
                    // delays the next try.
                    _tokenUpdateRetriesLeft--;
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }

                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(e.Message));

                    throw;
                }
            }

            if (ShouldUpdateEntitlementToken())
            {
                try
                {
                    var authorizationData = _controllerApi.UpdateEntitlementTokens();
                    // An empty token list logs out; the status stays UpdateEntitlement and the
                    // retry counter is not reset.
                    if (authorizationData.Tokens.Count == 0)
                    {
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                        return;
                    }

                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    // Clears the schedule only if it still asks for entitlements.
                    if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                }
                catch (HttpUnauthorizedException)
                {
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Info($"Entitlement token request to controller '{controllerUrl}' has been rejected. " +
                             "Claims token will be updated.");
                    // A rejected entitlement request means the claims token is no longer accepted.
                    // The new claims token is requested directly on the next pass, bypassing the
                    // UI renewal step.
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (Exception e) when (!_isService
                    && _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired
                    && (e is IOException || e is HttpException))
                {
                    // Shares the counter with the claims token retry, so failures in both steps
                    // count toward the same limit.
                    _tokenUpdateRetriesLeft--;
                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.ControllerConnectionError));
                    }

                    throw;
                }
            }

            if (ShouldCheckNextCaCertificate())
            {
                // Runs after the token steps so it uses a claims token updated in this pass. If
                // this call throws, the flag stays true and the request is repeated on a later
                // pass.
                _certificateProvider.RetrieveNextCaCertificate(controllerUrl, _controllerApi.CoreApi, _tokenProvider.ClaimsToken);
                _checkNextCaCertificate = false;
            }

            if (ShouldUpdateVpnCertificate())
            {
                // Runs when the VPN certificate is missing or a VPN update is forced, and only
                // while the claims token exists and is not Expired.
                _controllerApi.UpdateVpnCertificate(_controllerUrl);
            }
        }

        private bool ShouldInitialize()
        {
            // Without a URL or a CA certificate the fetcher is never initialized, and no step
            // other than scheduling ever runs.
            return !_controllerApi.IsInitialized && _controllerUrl != null && _certificateProvider.CaCertificate != null;
        }

        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// Needs a claims token to exist, but does not look at its validity.
        /// </summary>
        private bool ShouldUpdateEntitlementToken()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            if (_controllerApi.IsInitialized
                && (_certificateProvider.VpnCertificate == null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                && _tokenProvider.ClaimsToken != null
                && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired)
            {
                return true;
            }

            return false;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized  || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }

        /// <summary>
        /// Steps of the update state machine. NoUpdate is the default and the idle state, and
        /// TokenRenewalOngoing is a waiting state that only the UI callback leaves.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
        }
    }
}
