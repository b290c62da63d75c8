/*
 * Login request contract that adds a certificate thumbprint, read from "thumbprint", to the fields
 * of LoginContract.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    [DataContract]
    public class LoginCertificateContract : LoginContract {
        [DataMember(Name = "thumbprint")]
        public string Thumbprint;
    }
}
