/*
 * Data contract for the controller's authorization answer: the sites the client may reach,
 * ringfence rules, device ringfence and tamper-proofing flags, a client update URL and a message
 * of the day.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class AuthorizationResponseContract
    {
        [DataMember(Name = "sites")]
        public List<SiteInfoContract> Sites { get; set; }
        /// <summary>
        /// When the object is built with new, this starts as an empty list rather than null.
        /// </summary>
        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; } = new List<RingfenceRuleContract>();
        [DataMember(Name = "deviceRingfence")]
        public bool DeviceRingfence { get; set; }
        /// <summary>
        /// Starts as true when the object is built with new.
        /// </summary>
        [DataMember(Name = "tamperProofing")]
        public bool TamperProofing { get; set; } = true;
        [DataMember(Name = "clientUpdateUrl")]
        public string ClientUpdateUrl { get; set; }
        [DataMember(Name = "messageOfTheDay")]
        public string MessageOfTheDay { get; set; }

        // Strictly for serialization
        public AuthorizationResponseContract()
        {
        }

        /// <summary>
        /// Produces a log summary in which sites and rules are rendered with ToArrayString.
        /// </summary>
        public override string ToString()
        {
            return "Sites: " + Sites.ToArrayString() +
                   ", RingfenceRules: " + RingfenceRules.ToArrayString() +
                   $", DeviceRingfence: {DeviceRingfence}, TamperProofing: {TamperProofing}, ClientUpdateUrl: {ClientUpdateUrl}, " +
                   "MessageOfTheDay: " + MessageOfTheDay;
        }
    }
}
