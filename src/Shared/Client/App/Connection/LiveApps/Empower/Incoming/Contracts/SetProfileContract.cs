/*
 * Request body naming a profile in "profile"; RemoveProfileContractLogic uses it to select the
 * profile to remove.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class SetProfileContract {
        [DataMember(Name = "profile")]
        public string Profile;
    }
}
