/*
 * RestBase owns the HttpConnection it is given, so Dispose closes that connection. Each request
 * sends the contract as UTF-8 JSON and deserializes the reply body into T.
 */
using System;
using System.Text;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;

namespace Shared.Communication.Rest
{
    /// <summary>
    /// JSON requests and responses over one kept-alive HTTP connection.
    /// </summary>
    public class RestBase : IDisposable
    {
        private static readonly HttpMimeType JsonMimeType = new HttpMimeType("application/json");

        private readonly HttpConnection _connection;

        public RestBase(HttpConnection connection)
        {
            _connection = connection;
        }

        public T Request<T>(HttpMethod method, string path, object contract, HttpHeaderDictionary headers, int extraTimeout = 0)
        {
            // A null contract sends an empty body, not the JSON text null.
            var data = contract == null ? new byte[0] : Encoding.UTF8.GetBytes(Serializer.ToJson(contract));
            var response = _connection.Request(method, new HttpUri(path), JsonMimeType, data, headers, extraTimeout);
            // An empty or missing body gives default(T), such as null for a class, instead of a
            // parse error.
            return string.IsNullOrEmpty(response.Body) ? default(T) : Serializer.ToObject<T>(response.Body);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
