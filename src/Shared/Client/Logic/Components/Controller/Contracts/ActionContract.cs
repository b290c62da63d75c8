/*
 * Describes one action as serialized data: an action name, a subtype, and three string lists for
 * hosts, ports and types. Ports are kept as strings, so a value such as "443" arrives as text
 * rather than a number.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class ActionContract
    {
        [DataMember(Name = "action")]
        public string Action { get; set; }
        [DataMember(Name = "subtype")]
        public string Subtype { get; set; }
        [DataMember(Name = "hosts")]
        public List<string> Hosts { get; set; }
        [DataMember(Name = "ports")]
        public List<string> Ports { get; set; }
        [DataMember(Name = "types")]
        public List<string> Types { get; set; }
    }
}
