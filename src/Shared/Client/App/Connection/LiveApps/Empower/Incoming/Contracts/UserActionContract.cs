/*
 * Base request body for user actions; "id" names the action that the action center looks up or
 * changes.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts
{
    [DataContract]
    public class UserActionContract
    {
        [DataMember(Name = "id")]
        public string Id;
    }
}
