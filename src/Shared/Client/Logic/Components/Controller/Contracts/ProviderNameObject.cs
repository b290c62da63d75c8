/*
 * Describes one identity provider: a Guid id, a name, a display name, a type and an optional
 * redirect URL, which is left out of the serialized output when null. ToString prints every field
 * except RedirectUrl.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class ProviderNameObject
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "redirectUrl", EmitDefaultValue = false)]
        public string RedirectUrl { get; set; }

        public override string ToString()
        {
            return "Id: " + Id + ", Name: " + Name + ", DisplayName: " + DisplayName + ", Type: " + Type;
        }
    }
}
