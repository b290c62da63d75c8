/*
 * Shortcuts to Serializer. ToJson uses the converter overload only when a converter is given,
 * while ToObject always passes the converter, even when it is null.
 */
using Newtonsoft.Json;

namespace Shared.Utility.Json
{
    public static class JsonExtensions
    {
        public static string ToJson(this object data, JsonConverter jsonConverter = null)
        {
            return jsonConverter == null ? Serializer.ToJson(data) : Serializer.ToJson(data, jsonConverter);
        }

        public static T ToObject<T>(this string jsonString, JsonConverter jsonConverter = null)
        {
            return Serializer.ToObject<T>(jsonString, jsonConverter);
        }
    }
}
