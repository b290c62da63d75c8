/*
 * Immutable request value holding the method, path, headers and body; the constructor copies the
 * given header dictionary into a new one, so later changes to the caller's dictionary are not
 * seen.
 */
using Shared.Http.Header;

namespace Shared.Http.Server
{
    public class HttpRequest
    {
        public HttpRequest(HttpMethod method, HttpHeaderDictionary headers, HttpUri path, string body)
        {
            Method = method;
            Headers = new HttpHeaderDictionary(headers);
            Body = body;
            Path = path;
        }

        public HttpMethod Method { get; private set; }
        public HttpHeaderDictionary Headers { get; private set; }
        public HttpUri Path { get; private set; }
        public string Body { get; private set; }

        public override string ToString()
        {
            return string.Format("[HttpRequest: Method={0}, Headers={1}, Body={2}]", Method, Headers, Body);
        }
    }
}
