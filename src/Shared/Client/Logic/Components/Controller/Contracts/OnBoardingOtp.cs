/*
 * Carries the one-time password sent while on-boarding; State is left out of the serialized output
 * when it is null.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OnBoardingOtp
    {
        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "state", EmitDefaultValue = false)]
        public string State { get; set; }
    }
}
