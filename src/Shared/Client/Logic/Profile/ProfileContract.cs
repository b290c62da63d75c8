/*
 * Data-contract shape of a stored profile: its name, controller URL, SPA settings and selected
 * identity provider, each under a fixed lowercase key.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Profile
{
    [DataContract]
    public class ProfileContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "controllerUrl")]
        public string ControllerUrl { get; set; }

        [DataMember(Name = "spa")]
        public SpaConfig Spa { get; set; }

        [DataMember(Name = "identityProvider")]
        public IdentityProvider IdentityProvider { get; set; }
    }
}
