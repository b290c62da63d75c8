/*
 * Describes one claim the controller asks for on demand: a command, the claim name and the string
 * parameters for it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class OnDemandClaimContract
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }
        [DataMember(Name = "claimName")]
        public string ClaimName { get; set; }
        [DataMember(Name = "parameters")]
        public IDictionary<string, string> Parameters { get; set; }

        public override string ToString()
        {
            // Command and ClaimName are concatenated as they are, so null prints as empty, and
            // Parameters is rendered with ToArrayString.
            return "Command: " + Command +
                   ", ClaimName: " + ClaimName +
                   ", Parameters: " + Parameters.ToArrayString();
        }
    }
}
