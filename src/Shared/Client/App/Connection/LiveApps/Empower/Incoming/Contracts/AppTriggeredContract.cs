/*
 * Data contract for an app-triggered request; its id is read from the JSON member "id".
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class AppTriggeredContract
    {
        [DataMember(Name = "id")]
        public string Id;
    }
}
