/*
 * Wire form of untrusted claims: a single dictionary of claim names to values, serialized under
 * the key "plain".
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    [DataContract]
    public class UntrustedClaimsTokenContract
    {
        [DataMember(Name = "plain")]
        public Dictionary<string, object> Plain { get; set; }
    }
}
