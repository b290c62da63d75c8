/*
 * Carries the controller's answer to a successful authentication as a data contract: the claims
 * token, on-demand claim requests, device script checksums, an on-boarding cookie, DNS servers and
 * search domains, FIPS and local DNS blocking flags, an inactivity timeout in minutes and an
 * optional password warning. Only members marked [DataMember] are serialized, each under the wire
 * name given in its attribute.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class AuthenticationResponseContract
    {
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }
        [DataMember(Name = "onDemandClaims")]
        public List<OnDemandClaimContract> OnDemandClaims { get; set; }
        /// <summary>
        /// The wire key is customScriptChecksums, not a name that matches the property.
        /// </summary>
        [DataMember(Name = "customScriptChecksums")]
        public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }
        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }
        /// <summary>
        /// The setter is private and nothing in this class assigns it, so it stays null unless a
        /// serializer fills it.
        /// </summary>
        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; private set; }
        [DataMember(Name = "dnsSearchDomains")]
        public List<string> DnsSearchDomains { get; private set; }
        [DataMember(Name = "fipsEnabled")]
        public bool FipsEnabled { get; set; }
        [DataMember(Name = "blockLocalDnsRequests")]
        public bool BlockLocalDnsRequests { get; set; }
        [DataMember(Name = "inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }
        [DataMember(Name = "passwordWarning")]
        public PasswordWarningContract PasswordWarning { get; set; }
        // Strictly for serialization
        public AuthenticationResponseContract()
        {
        }

        /// <summary>
        /// Builds a one-line log summary, with lists rendered through ToArrayString; the
        /// on-boarding cookie, DNS blocking flag and password warning are not included.
        /// </summary>
        public override string ToString()
        {
            return "ClaimsToken: " + ClaimsToken +
                   ", OnDemandClaims: " + OnDemandClaims.ToArrayString() +
                   ", DeviceScriptChecksums: " + DeviceScriptChecksums.ToArrayString() +
                   ", DnsServers: " + DnsServers.ToArrayString() +
                   ", DnsSearchDomains: " + DnsSearchDomains.ToArrayString()+
                   ", FipsEnabled : " + FipsEnabled+
                   $"InactivityTimeout: {InactivityTimeoutMinutes}";
        }
    }
}
