/*
 * Holds one app shortcut as data: name, description, URL and an integer color code, each
 * serialized under the camelCase key its DataMember names.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class AppShortcutContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "description")]
        public string Description { get; set; }
        [DataMember(Name = "url")]
        public string Url { get; set; }
        [DataMember(Name = "colorCode")]
        public int ColorCode { get; set; }
    }
}
