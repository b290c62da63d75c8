/*
 * Request body holding a single "pin" string, used for both OTP codes and FIDO2 PINs.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class LoginMfaCodeContract {
        [DataMember(Name = "pin")]
        public string Pin;
    }
}
