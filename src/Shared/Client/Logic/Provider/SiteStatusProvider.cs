/*
 * Keeps the VPN site configuration in step with tokens, certificates and controller settings, and
 * reacts to per-site status reports. Change events from ControllerApi, the token provider and the
 * certificate provider all lead to UpdateSiteConfig. That method rebuilds a SiteConfig under
 * _internalLock and publishes it through the SiteConfig setter. Status reports arrive through the
 * Sites setter, which compares them with the previous set, raises connect and disconnect events,
 * and may force certificate renewal or token refresh. A CA certificate update pauses site building
 * until the next VPN certificate update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Extensions;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Provider
{
	public class SiteStatusProvider : ISiteStatusProvider, IDisposable
	{
		private readonly ICertificateProvider _certificateProvider;
		private readonly ControllerUrl _controllerUrl;
		private readonly IdentityProvider _identityProvider;
		private readonly ITokenProvider _tokenProvider;
		private readonly ControllerApi _controllerApi;
		private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

		/// <summary>
		/// Passed through unchanged as SiteConfig.Background.
		/// </summary>
		private readonly bool _isAlwaysOnClient;
		
		/// <summary>
		/// Accumulates until PopDisconnectedSites swaps it out.
		/// </summary>
		private List<DisconnectedGateway> _disconnectedSites = new List<DisconnectedGateway>();
		/// <summary>
		/// Guards _sites, _disconnectedSites, config rebuilding and unsubscription; Monitor is
		/// reentrant, so nested use on one thread does not deadlock.
		/// </summary>
		private readonly object _internalLock = new object();
		/// <summary>
		/// Set by a CA certificate update and cleared only by a VPN certificate update; while set,
		/// WaitForPrerequisites is true.
		/// </summary>
		private bool _waitingForVpnCertificate;

		private Sites _sites = new Sites();
		private SiteConfig _siteConfig;

		public bool FipsEnabled => _controllerApi.FipsEnabled;

		public SiteConfig SiteConfig
		{
			get => _siteConfig;
			// The setter takes no lock itself; UpdateSiteConfig assigns it inside _internalLock,
			// so OnSiteConfigUpdated handlers run while that lock is held.
			set
			{
				_siteConfig = value;
				NotifyOnSiteConfigUpdated(value);
			}
		}

		public Sites Sites
		{
			get
			{
				lock (_internalLock)
				{
					// Returns the shared instance, not a copy; the lock only orders this read
					// against the setter.
					return _sites;
				}
			}
			set
			{
			    lock (_internalLock)
			    {
			        // Walks the old statuses, so sites present only in the new set (or only in the
			        // old one) raise no events. Events fire only on crossing Down: not-Down to
			        // Down disconnects, Down to not-Down connects, and other state changes pass
			        // silently.
			        foreach (var kvPair in _sites.Statuses)
			        {
			            var siteName = kvPair.Key;
			            if (!value.Statuses.ContainsKey(kvPair.Key))
			            {
			                continue;
			            }

			            var newSiteStatus = value.Statuses[kvPair.Key];
			            if (kvPair.Value.SiteState == newSiteStatus.SiteState)
			            {
			                continue;
			            }

			            var error = !string.IsNullOrEmpty(newSiteStatus.Error) ? $"Error '{newSiteStatus.Error}'." : "";
			            if (kvPair.Value.SiteState != SiteState.Down && newSiteStatus.SiteState == SiteState.Down)
                        {
                            Log.Info(siteName.CreateCallerLog($"VPN failure with status '{newSiteStatus.SiteState}'. {error}"));
			                OnVpndDisconnected?.Invoke(kvPair.Key);
			            }
			            else if (kvPair.Value.SiteState == SiteState.Down && newSiteStatus.SiteState != SiteState.Down)
			            {
                            Log.Info(siteName.CreateCallerLog($"VPN connected. {error}"));
			                OnVpndConnected?.Invoke(kvPair.Key);
			            }
			        }

			        // Stored before the prerequisite check so the latest statuses are kept even
			        // while waiting.
			        _sites = value;

			        // While waiting, renewal and error handling are skipped entirely.
			        if (WaitForPrerequisites())
			        {
			            // Waiting for claims token or user action for IdP
			            return;
			        }

			        var numberOfSitesNeedingRenew = _sites.Statuses.Count(status => NeedsVpnCertificateRenewal(status.Value));
			        if (numberOfSitesNeedingRenew > 0)
			        {
			            Log.Info($"{numberOfSitesNeedingRenew} sites require VPN certificate renewal.");
			            // Integer division sets the threshold: 5 sites gives 5/2 = 2, so two
			            // failing sites force renewal; with 1 or 3 sites a single failure is
			            // enough.
			            if (numberOfSitesNeedingRenew >= _sites.Statuses.Count / 2)
			            {
			                Log.Info("VPN certificate is not compatible with at least half of the sites. Will renew the VPN certificate.");
			                Log.Info("Note to administrator: Check time synchronization (NTP) among your appliances.");
			                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
			            }
			        }

			        // Runs after the renewal check, so when both apply, NextCaCert replaces the
			        // VpnCert request.
			        var anyCertificateIncompatibleWithDriver = _sites.Statuses.Any(status => status.Value.ErrorCode == 8);
			        if (anyCertificateIncompatibleWithDriver)
			        {
			            Log.Info("VPN driver rejected the gateway certificate. Will check for the next CA certificate.");
			            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
			        }

			        // All is true for an empty status set, so no sites also logs this line.
			        var allSitesUp = _sites.Statuses.All(status => status.Value.SiteState == SiteState.Up);
			        if (allSitesUp)
			        {
			            Log.Info("Connected and logged into all sites.");
			        }

			        // Each distinct error code is handled once, however many sites report it.
			        ParseSiteErrors(_sites.Statuses.Values);
			    }
			}
		}

	    public event SiteConfigUpdated OnSiteConfigUpdated;
	    public event VpndDisconnectedDelegate OnVpndDisconnected;
	    public event VpndConnectedDelegate OnVpndConnected;
	    public event FipsEnabledUpdated OnFipsEnabledUpdated;

        public SiteStatusProvider(
			ControllerUrl controllerUrl, 
			IdentityProvider identityProvider,
			ITokenProvider tokenProvider, 
			ICertificateProvider certificateProvider,
			ControllerApi controllerApi,
			IUntrustedClaimsHandler untrustedClaimsHandler,
			bool isAlwaysOnClient)
		{
			_controllerUrl = controllerUrl;
			_identityProvider = identityProvider;
			_tokenProvider = tokenProvider;
			_controllerApi = controllerApi;
			_certificateProvider = certificateProvider;
			_untrustedClaimsHandler = untrustedClaimsHandler;
			_isAlwaysOnClient = isAlwaysOnClient;

			// The object-taking UpdateSiteConfig overload adapts one-argument events; no config is
			// built here, so the first one comes from an event or an explicit call.
			_controllerApi.OnDnsSettingsChanged += UpdateSiteConfig;
			_controllerApi.OnFipsEnabledChanged += HandleOnFipsEnabledUpdated;

			_tokenProvider.OnClaimsTokenUpdated += UpdateSiteConfig;
			_tokenProvider.OnEntitlementTokensUpdated += UpdateSiteConfig;

			_certificateProvider.OnVpnCertificateUpdated += HandleOnVpnCertificateUpdated;
			_certificateProvider.OnCaCertificateUpdated += HandleOnCaCertificateUpdated;
		}

		private void HandleOnCaCertificateUpdated()
		{
			_waitingForVpnCertificate = true;
		}

		private void HandleOnVpnCertificateUpdated()
		{
			_waitingForVpnCertificate = false;
			// The flag is cleared first so the rebuild below is not blocked by
			// WaitForPrerequisites.
			UpdateSiteConfig();
		}

		public void Dispose()
		{
			lock (_internalLock)
			{
				_controllerApi.OnDnsSettingsChanged -= UpdateSiteConfig;
				_controllerApi.OnFipsEnabledChanged -= HandleOnFipsEnabledUpdated;

				_tokenProvider.OnClaimsTokenUpdated -= UpdateSiteConfig;
				_tokenProvider.OnEntitlementTokensUpdated -= UpdateSiteConfig;

				_certificateProvider.OnVpnCertificateUpdated -= HandleOnVpnCertificateUpdated;
				_certificateProvider.OnCaCertificateUpdated -= HandleOnCaCertificateUpdated;
			}
		}

		private void ParseSiteErrors(IEnumerable<SiteStatus> siteStatuses)
		{
			// Materializes once so the statuses are not enumerated twice.
			var siteStatusesArr = siteStatuses as SiteStatus[] ?? siteStatuses.ToArray();
			var siteErrors = siteStatusesArr.Select(status => status.ErrorCode).Distinct();
			foreach (var siteError in siteErrors)
			{
				ParseSiteError(siteError);
			}
		}

		/// <summary>
		/// Only codes 9 and 11 act. Code 9 marks entitlement tokens Expiring and starts a scheduled
		/// device-claim update, code 11 only logs, and all other codes are ignored.
		/// </summary>
		private void ParseSiteError(int errorCode)
		{
            Log.Trace($"errorCode '{errorCode}'");
            const int invalidClientIpError = 9;
            const int integrityCheckFailed = 11;
			switch (errorCode)
			{
				case invalidClientIpError:
                    Log.Info("Device IP address has changed. Will update entitlement tokens.");
					_tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
					_untrustedClaimsHandler.StartScheduledDeviceClaimUpdate();
					break;
				case integrityCheckFailed:
                    Log.Info("Integrity check failed. Client will reconnect.");
					break;
			}
		}

		private void HandleOnFipsEnabledUpdated(bool fipsEnabled)
		{
			Log.Debug(fipsEnabled.ToString());
		    // Only a switch to enabled raises the event; a false value is only logged.
		    if (fipsEnabled)
		    {
		        OnFipsEnabledUpdated?.Invoke();
            }
		}

		private bool NeedsVpnCertificateRenewal(SiteStatus status)
		{
			// Codes with no matching VpnDriverError member fall to default and need no renewal.
			switch ((VpnDriverError)status.ErrorCode)
			{
				case VpnDriverError.CertificateExpired:
				case VpnDriverError.BadCertificate:
				case VpnDriverError.CertificateRevoked:
					return true;
				default:
					return false;
			}
		}

		public void AddDisconnectedSites(DisconnectedGateway disconnectedGateway)
		{
			lock (_internalLock)
			{
				_disconnectedSites.Add(disconnectedGateway);
			}
		}

		/// <summary>
		/// Swaps in a fresh list so each gateway is returned once, and the caller owns the returned
		/// list.
		/// </summary>
		public List<DisconnectedGateway> PopDisconnectedSites()
		{
			lock (_internalLock)
			{
				var disconnectedSites = _disconnectedSites;
				_disconnectedSites = new List<DisconnectedGateway>();
				return disconnectedSites;
			}
		}

		public bool WaitForPrerequisites()
		{
			// A null identity provider never waits on the claims token.
			var waitingForClaimsToken = _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired && _identityProvider != null && _identityProvider.RequireUiAction;
			
			return waitingForClaimsToken || _waitingForVpnCertificate;
		}

		private void UpdateSiteConfig(object obj)
		{
			UpdateSiteConfig();
		}

		/// <summary>
		/// Updates the site configuration and notifies listeners.
		/// Thread safe.
		/// </summary>
		public void UpdateSiteConfig()
		{
			lock (_internalLock)
			{
				// Without a claims token or authorization data, nothing is published and listeners
				// keep the previous config.
				if (_tokenProvider.ClaimsToken == null || _tokenProvider.AuthorizationData == null || _controllerApi == null)
				{
					return;
				}

				var sites = new List<Site>();

				// While waiting, a config is still published, but with an empty site list.
				if (!WaitForPrerequisites())
				{
					foreach (var entitlementToken in _tokenProvider.AuthorizationData.Tokens)
					{
                        var spaConfigWithMode = _certificateProvider.GetSpa(entitlementToken).ToSpaConfig();

                        var site = SiteParser.CreateSite(entitlementToken, spaConfigWithMode);
						sites.Add(site);
					}
				}

				var controllers = new List<string>();
				if (_controllerUrl != null)
				{
					var controllerAddress = _controllerUrl.Url.Host;
					if (controllerAddress.Contains(":") && !controllerAddress.Contains("["))
					{
						controllerAddress = $"[{controllerAddress}]";
					}

					controllerAddress = $"{controllerAddress}:{_controllerUrl.Url.Port}";
					controllers.Add(controllerAddress);
				}

			    var ringfenceRules = new List<RingfenceContract>();
			    // Each rule is expanded into one contract per action; Types is used when an action
			    // has no Ports.
			    foreach (var ringfenceRule in _tokenProvider.AuthorizationData.RingfenceRules)
			    {
			        foreach (var action in ringfenceRule.Actions)
			        {
			            var rf = new RingfenceContract
			            {
			                Name = ringfenceRule.Name,
			                Action = action.Action,
			                Direction = action.Direction,
			                Protocol = action.Protocol,
			                Hosts = action.Hosts,
			                Ports = action.Ports ?? action.Types
			            };
			            ringfenceRules.Add(rf);
			        }
			    }

			    // Assigning through the property raises OnSiteConfigUpdated; TamperProofing drives
			    // both VerifyFirewall and VerifyRoutes.
			    SiteConfig = new SiteConfig(sites)
				{
					CaCert = _certificateProvider.CaCertificate,
					ClientCertificateP12 = _certificateProvider.VpnCertificate,
					DnsServers = _controllerApi.DnsSettings.DnsServers,
					DnsSearchDomains = _controllerApi.DnsSettings.DnsSearchDomains,
					BlockLocalDnsRequests = _controllerApi.DnsSettings.BlockLocalDnsRequests,
					RingfenceRules = ringfenceRules,
					VerifyFirewall = _tokenProvider.AuthorizationData.TamperProofing,
                    VerifyRoutes = _tokenProvider.AuthorizationData.TamperProofing,
                    Controllers = controllers,
					Background = _isAlwaysOnClient
				};
			}
		}

		private void NotifyOnSiteConfigUpdated(SiteConfig siteConfig)
		{
			Log.Debug(siteConfig?.ToString());
			OnSiteConfigUpdated?.Invoke(siteConfig);
		}
	}
}
