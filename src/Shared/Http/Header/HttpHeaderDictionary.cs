using System;
using System.Collections.Generic;

namespace Shared.Http.Header
{
    /// <summary>
    /// Header store with case-insensitive names, so "content-length" and "Content-Length" are the
    /// same key.
    /// </summary>
    public class HttpHeaderDictionary
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpHeaderDictionary()
        {
        }

        /// <summary>
        /// Builds a separate dictionary from the entries, so Add on the copy does not change the
        /// source.
        /// </summary>
        public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
        {
            _headers = new Dictionary<string, string>(dictionary._headers, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the inner dictionary itself, not a copy; writes through it change this instance.
        /// </summary>
        public Dictionary<string, string> Headers => _headers;

        /// <summary>
        ///     Add a key to the HTTP-header.
        /// </summary>
        /// <param name="name">The name of the header key. Ex: Host</param>
        /// <param name="value">The header value.</param>
        public void Add(string name, string value)
        {
            string oldValue;
            // A repeated name replaces the earlier value, so only the last occurrence is kept.
            // Dictionary.Add would throw on a duplicate key.
            if (_headers.TryGetValue(name, out oldValue))
            {
                Debug.Log.Debug("We already have a key for " + name + " overwriting...");
                _headers.Remove(name);
            }

            _headers.Add(name, value);
        }

        /// <summary>
        ///     Add a key to the HTTP-header.
        /// </summary>
        /// <param name="name">The name of the header key. Ex: Content-Length</param>
        /// <param name="value">The value to set. Ex: 1337.</param>
        public void Add(string name, int value)
        {
            Add(name, value.ToString());
        }

        /// <summary>
        ///     Verify if a header key exists.
        /// </summary>
        /// <param name="name">Name of header key.</param>
        /// <returns>Returns true if exists.</returns>
        public bool Exists(string name)
        {
            return _headers.ContainsKey(name);
        }

        /// <summary>
        ///     Get a header value. Use GetString if the key is not known to exist.
        /// </summary>
        /// <param name="name">The header value name. Ex: www_authenticate</param>
        /// <returns>The header value. An exception will be thrown if the header is not found.</returns>
        public string Get(string name)
        {
            return _headers[name];
        }

        /// <summary>
        ///     Gets a header value. Returns the found value. Use Exists if the value of name is not known to exist.
        /// </summary>
        /// <param name="name">The header value name. Ex: Content-Length</param>
        /// <param name="intValue">The header value. Use if Exists(name) == true</param>
        /// <returns>True if the name was found and intValue contains the header value. Otherwise false.</returns>
        public bool GetInt(string name, out int intValue)
        {
            string value;
            if (!_headers.TryGetValue(name, out value))
            {
                // We do not want to throw exceptions
                // Also -1 is an invalid non-existent content-length.
                intValue = -1;
                return false;
            }

            // Only a missing name gives false. A non-numeric or out-of-range value throws from
            // int.Parse.
            intValue = int.Parse(value);
            return true;
        }

        public string GetString(string name)
        {
            string value;
            if (!_headers.TryGetValue(name, out value))
            {
                // A missing name gives null instead of throwing, unlike Get.
                return null;
            }

            return value;
        }
    }
}
