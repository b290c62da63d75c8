/*
 * Wraps a MIME type string immutably; the request writer sends it as the Content-Type header.
 */
namespace Shared.Http
{
    public class HttpMimeType
    {
        public HttpMimeType(string mimeType)
        {
            Mime = mimeType;
        }

        public override string ToString()
        {
            return "[Mime: " + Mime + "]";
        }

        public string Mime { get; private set; }
    }
}
