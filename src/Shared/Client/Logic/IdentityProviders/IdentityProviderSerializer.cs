using System.Text;
using Shared.Utility.Json;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Reads an identity provider stored as bytes (the legacy selected provider setting): its JSON in UTF-8.
    /// </summary>
    public class IdentityProviderSerializer
    {
        /// <summary>
        /// The bytes must be UTF-8 JSON. The converter is passed to Serializer.ToObject for reading
        /// the IdentityProvider.
        /// </summary>
        public IdentityProvider Deserialize(byte[] bytes)
        {
            return Serializer.ToObject<IdentityProvider>(Encoding.UTF8.GetString(bytes), new IdentityProviderConverter());
        }
    }
}
