/*
 * Remedy contract that adds only the "claimSuffix" member to RemedyContract.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class ReasonContract : RemedyContract
    {
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }
    }
}
