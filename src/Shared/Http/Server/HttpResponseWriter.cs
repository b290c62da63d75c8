/*
 * Turns an HttpResponse into bytes and sends them on the stream, adding a Content-Length header. A
 * null response sends nothing.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http.Server
{
    public static class HttpResponseWriter
    {
        public static void WriteResponse(ICommunication stream, HttpResponse response)
        {
            if (response == null)
            {
                return;
            }

            var packageString = string.Format("{0} {1} {2}\n", "HTTP/1.1", response.Code.Code, response.CodeText);
            var headers = new HttpHeaderDictionary(response.Headers);
            // The length is the UTF-8 byte count, not the character count; for example, "é" counts
            // as 2.
            int size = Encoding.UTF8.GetByteCount(response.Body);
            headers.Add("Content-Length", size);
            packageString += HttpHeaderDictionarySerializer.Serialize(headers);
            packageString += "\r\n\r\n";
            // The body goes after the blank line that ends the headers.
            packageString += response.Body;

            Debug.Log.Trace("-> " + packageString);
            stream.Send(Encoding.UTF8.GetBytes(packageString));
        }
    }
}
