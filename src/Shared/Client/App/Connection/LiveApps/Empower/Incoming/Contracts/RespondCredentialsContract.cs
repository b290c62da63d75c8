/*
 * User action response that adds a password, read from "password", to the inherited action id.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class RespondCredentialsContract : UserActionContract
    {
        [DataMember(Name = "password")]
        public string Password;
    }
}
