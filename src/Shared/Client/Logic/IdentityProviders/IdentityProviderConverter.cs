/*
 * Reads an IdentityProvider from JSON by looking at its "type" member and then building the
 * matching concrete class with the same serializer. It only reads: CanWrite is false, so writing
 * providers is left to the serializer's default handling.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Client.Logic.IdentityProviders
{
    public class IdentityProviderConverter : JsonConverter
    {
        public override bool CanRead => true;

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IdentityProvider);
        }

        public override Object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jsonObject = JObject.Load(reader);

            // These strings must match the Type overrides of the providers; any other value ends
            // in NotSupportedException.
            switch (jsonObject["type"].Value<string>())
            {
                case "CredentialProvider":
                    return jsonObject.ToObject<CredentialProvider>(serializer);
                case "CertificateProvider":
                    return jsonObject.ToObject<CertificateProvider>(serializer);
                case "SamlProvider":
                    return jsonObject.ToObject<SamlProvider>(serializer);
            }

            throw new NotSupportedException($"Identity provider type '{jsonObject["type"].Value<string>()}' is not supported.");
        }

        public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
