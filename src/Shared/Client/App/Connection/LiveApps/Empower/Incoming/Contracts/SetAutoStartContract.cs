/*
 * Request body with a single boolean, "autoStart", which SetAutoStartContractLogic passes on to
 * the action center.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts {
    [DataContract]
    public class SetAutoStartContract {
        [DataMember(Name = "autoStart")]
        public bool AutoStart;
    }
}
