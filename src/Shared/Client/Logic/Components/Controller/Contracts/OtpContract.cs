/*
 * Base body for sending a one-time password: a type tag, the code, a claim suffix and the
 * provider's Guid.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OtpContract
    {
        /// <summary>
        /// The setter is protected, so only this class and its subclasses such as RadiusOtpContract
        /// choose the tag.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; protected set; }

        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }

        // Strictly for serialization
        public OtpContract()
        {
            // This is the default tag when the object is built with new. A derived constructor
            // runs after this one and can replace it.
            Type = "DefaultTimeBased";
        }

        public override string ToString()
        {
            return $"Type: {Type}, ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}";
        }
    }
}
