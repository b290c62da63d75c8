using Shared.Client.Logic.Components.Controller.Contracts;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Properties are get-only, but the lists are stored by reference as passed, so their contents
    /// can still change. No argument is checked, so nulls stay null.
    /// </summary>
    public class AuthenticationResponse
    {
        /// <summary>
        /// Will be null when password is expired. When that happens, UI will prompt the user to update password.
        /// </summary>
        public ClaimsToken ClaimsToken { get; }

        /// <summary>
        /// On demand claim providers.
        /// </summary>
        public List<OnDemandClaimContract> OnDemandClaims { get; }

        /// <summary>
        /// Checksum used to tell what deviceScript to run in the login process
        /// </summary>
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }

        public string OnBoardingCookie { get; }
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool FipsEnabled { get; }
        public bool BlockLocalDnsRequests { get; }
        public PasswordWarningContract PasswordWarning { get; }
        /// <summary>
        /// This is in minutes, unlike the millisecond values in TimeoutSettings.
        /// </summary>
        public int InactivityTimeoutMinutes { get; }

        public AuthenticationResponse(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims, 
            List<DeviceScriptChecksumContract> deviceScriptChecksums, 
            string onBoardingCookie, List<string> dnsServers, List<string> dnsSearchDomains,
            bool fipsEnabled, bool blockLocalDnsRequests, PasswordWarningContract passwordWarning, int inactivityTimeoutMinutes)
        {
            ClaimsToken = claimsToken;
            OnDemandClaims = onDemandClaims;
            DeviceScriptChecksums = deviceScriptChecksums;
            OnBoardingCookie = onBoardingCookie;
            DnsServers = dnsServers;
            DnsSearchDomains = dnsSearchDomains;
            FipsEnabled = fipsEnabled;
            BlockLocalDnsRequests = blockLocalDnsRequests;
            PasswordWarning = passwordWarning;
            InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        }
    }
}
