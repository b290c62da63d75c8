using System.Collections.Generic;

namespace Shared.Http.Header
{
    public static class HttpHeaderDictionarySerializer
    {
        /// <summary>
        ///     Serializes a dictionary into a string.
        ///     Used for the HTTP header.
        /// </summary>
        /// <param name="dictionary">The dictionary to serialize.</param>
        /// <returns>The serialized header lines.</returns>
        public static string Serialize(HttpHeaderDictionary dictionary)
        {
            var serializedString = string.Empty;

            bool first = true;
            foreach (KeyValuePair<string, string> entry in dictionary.Headers)
            {
                if (!first)
                {
                    serializedString += "\r\n";
                }

                serializedString += entry.Key + ": " + entry.Value;
                first = false;
            }

            return serializedString;
        }
    }
}
