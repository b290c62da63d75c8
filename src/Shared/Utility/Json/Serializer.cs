/*
 * Wraps Newtonsoft.Json for turning objects into JSON strings and back and for reading values from
 * parsed JSON. The static constructor runs before the first use of this class. It replaces the
 * process-wide JsonConvert default settings with UTC date handling and a millisecond timestamp
 * format. Those defaults then apply to later JsonConvert calls anywhere in the process, not only
 * here.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        static Serializer()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ"
            };
        }

        public static string ToJson(object data, JsonConverter jsonConverter)
        {
            return JsonConvert.SerializeObject(data, jsonConverter);
        }

        public static string ToJson(object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        ///     Bootstraps a .net object from a json string
        /// </summary>
        /// <typeparam name="T">The .net object type to bootstrap</typeparam>
        /// <param name="jsonString">The json string</param>
        /// <param name="jsonConverter">An optional json configuration</param>
        public static T ToObject<T>(string jsonString, JsonConverter jsonConverter = null)
        {
            try
            {
                // Replace makes deserialisation overwrite collections and objects created by
                // constructors instead of adding to them, e.g. a list prefilled with defaults is
                // not appended to.
                var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
                if (jsonConverter != null)
                {
                    settings.Converters = new List<JsonConverter> { jsonConverter };
                }

                return JsonConvert.DeserializeObject<T>(jsonString, settings);
            }
            catch (JsonException e)
            {
                // Only JsonException is translated; the message carries the complete input string.
                throw new FormatException($"Json not formatted correctly '{jsonString}'", e);
            }
        }

        /// <summary>
        ///     Bootstraps a type and return the new object from a json string
        /// </summary>
        /// <param name="jsonString">The json string</param>
        /// <param name="type">The type</param>
        /// <returns>Object bootstrap from json object string</returns>
        public static object ToObjectFromType(string jsonString, Type type)
        {
            return JsonConvert.DeserializeObject(jsonString, type);
        }

        public static T ToTypeFromObject<T>(JContainer container)
        {
            return container.ToObject<T>();
        }

        /// <summary>
        /// Turns a JArray into an object array and passes every other value through unchanged.
        /// </summary>
        public static object SingleOrArrayHack(object value)
        {
            if (value is JArray jArray)
                return jArray.ToObject<object[]>();
            return value;
        }

        /// <summary>
        /// Returns null when json is not a JObject or the property is absent. An underscore name
        /// with no exact match is retried with hyphens, e.g. "send_config" then "send-config".
        /// Primitive values are unwrapped to their CLR value, while objects and arrays stay as
        /// tokens.
        /// </summary>
        public static object GetPropertyValue(object json, string propertyName)
        {
            object value = null;
            if (json is JObject jObject)
            {
                value = jObject.GetValue(propertyName);
                if (value == null && propertyName.Contains("_"))
                {
                    var replacedKey = propertyName.Replace("_", "-");
                    value = jObject.GetValue(replacedKey);
                }

                if (value is JValue jValue)
                    value = jValue.Value;
            }

            return value;
        }

        public static List<T> ToArray<T>(string jsonString)
        {
            return JsonConvert.DeserializeObject<List<T>>(jsonString);
        }
    }
}
