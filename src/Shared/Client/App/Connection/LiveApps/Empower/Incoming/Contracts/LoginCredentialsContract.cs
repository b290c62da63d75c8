/*
 * Login request contract carrying a username, a password and two boolean flags under the JSON
 * member names shown. LoginCredentialsContractLogic copies all four onto the credentials login
 * action.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class LoginCredentialsContract : LoginContract
    {
        [DataMember(Name = "username")]
        public string Username;
        
        [DataMember(Name = "password")]
        public string Password;

        [DataMember(Name = "rememberMe")]
        public bool RememberMe;

        [DataMember(Name = "useStoredCredentials")]
        public bool UseStoredCredentials;
    }
}
