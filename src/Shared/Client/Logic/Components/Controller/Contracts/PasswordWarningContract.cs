/*
 * Holds a password warning as a message and an expiry string, which is kept as text and not
 * parsed; ToString formats both fields.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class PasswordWarningContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "expires")]
        public string Expires { get; set; }

        public override string ToString()
        {
            return "Message: " + Message + ", Expires: " + Expires;
        }
    }
}
