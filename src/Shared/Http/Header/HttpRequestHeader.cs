/*
 * Builds the request line and header block of an HTTP/1.1 request, ending with the blank line that
 * separates headers from a body.
 */
namespace Shared.Http.Header
{
    public static class HttpRequestHeader
    {
        public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
        {
            string header = string.Empty;

            header += MethodConverter.MethodToString(method) + " " + uri.Uri + " HTTP/1.1\r\n";
            header += HttpHeaderDictionarySerializer.Serialize(headers);
            // The serializer puts no line break after the last header, so this adds one to end it
            // plus the blank line.
            header += "\r\n\r\n";

            return header;
        }
    }
}
