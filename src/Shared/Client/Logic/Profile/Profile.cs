/*
 * Holds a saved connection profile (a name, a controller URL and an identity provider). It
 * converts the profile to and from JSON through ProfileContract, using an identity-provider
 * converter in both directions. It also builds an outgoing contract whose Id is derived from the
 * URL and the provider name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Profile
{
    public class Profile
    {
        public string Name { get; set; }
        public ControllerUrl ControllerUrl { get; }
        public IdentityProvider IdentityProvider { get; private set; }

        public string ExtractedId
        {
            get
            {
                // unchecked lets the multiply-and-xor wrap on overflow instead of throwing; the
                // result is the int as decimal text and can be negative, and a null
                // IdentityProvider throws here.
                unchecked
                {
                    var hashCode = ControllerUrl.GetHashCode();
                    hashCode = (hashCode * 397) ^ IdentityProvider.Name.GetStableHashCode();
                    return hashCode.ToString();
                }
            }
        }
        
        public Profile(string name, ControllerUrl controllerUrl, IdentityProvider identityProvider)
        {
            Name = name;
            ControllerUrl = controllerUrl;
            IdentityProvider = identityProvider;
        }

        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            IdentityProvider = provider;
        }

        [SuppressMessage("ReSharper", "RedundantToStringCall")]
        public static Profile CreateFromJson(string json)
        {
            // new Uri throws on a null or non-absolute ControllerUrl string, so bad JSON fails
            // here rather than yielding a partial profile.
            var contract = json.ToObject<ProfileContract>(new IdentityProviderConverter());
            var controllerUrl = new ControllerUrl(new Uri(contract.ControllerUrl), contract.Spa);
            return new Profile(contract.Name, controllerUrl, contract.IdentityProvider);
        }

        public string ToJsonString()
        {
            return CreateContract().ToJson(new IdentityProviderConverter());
        }

        private ProfileContract CreateContract()
        {
            return new ProfileContract
            {
                Name = Name,
                ControllerUrl = ControllerUrl.Url.ToString(),
                Spa = ControllerUrl.Spa,
                IdentityProvider = IdentityProvider
            };
        }
        
        public ProfileOutgoingContract CreateOutgoingContract()
        {
            // Only the URL host is sent as Server; scheme and port are dropped.
            return new ProfileOutgoingContract
            {
                Id = ExtractedId,
                Name = Name,
                Server = ControllerUrl.Url.Host,
                IdentityProvider = IdentityProvider.DisplayName
            };
        }
    }
}
