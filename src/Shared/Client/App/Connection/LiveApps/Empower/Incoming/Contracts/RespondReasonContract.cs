/*
 * User action response that adds a reason string, read from "reason", to the inherited action id.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    [DataContract]
    public class RespondReasonContract : UserActionContract {
        
        [DataMember(Name = "reason")]
        public string Reason;
        
    }
}
