/*
 * Data contract for the token bundle. claimsToken is always written. entitlementToken,
 * untrustedClaimsToken and version are left out when they hold their default value: null for the
 * strings, 0 for the version.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    [DataContract]
    public class AuthTokenContract
    {
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }

        [DataMember(Name = "entitlementToken", EmitDefaultValue = false)]
        public string EntitlementToken { get; set; }

        [DataMember(Name = "untrustedClaimsToken", EmitDefaultValue = false)]
        public string UntrustedClaimsToken { get; set; }
        
        [DataMember(Name = "version", EmitDefaultValue = false)]
        public int Version { get; set; }
    }
}
