/*
 * Data contract that maps the "apps" member to a dictionary of AppContract keyed by string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class AppsContract
    {
        [DataMember(Name = "apps")] public Dictionary<string, AppContract> Apps { get; set; }
    }
}
