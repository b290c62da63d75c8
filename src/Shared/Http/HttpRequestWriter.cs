/*
 * Turns a request into bytes and sends them in one write. WriteText encodes the text as UTF-8 and
 * delegates to WriteBinary. WriteBinary adds Content-Length, Content-Type and Connection to a new
 * dictionary built from the caller's headers. HeaderToOctets then adds Host, formats the head
 * through HttpRequestHeader and encodes it as UTF-8.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpRequestWriter
    {
        private readonly HttpHostname _hostname;
        private readonly ICommunication _stream;

        public HttpRequestWriter(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _hostname = hostname;
        }

        public void WriteText(HttpMethod method, HttpUri uri, HttpMimeType mimeType, string text, HttpHeaderDictionary dictionary) {
            var data = System.Text.Encoding.UTF8.GetBytes(text);
            WriteBinary(method, uri, mimeType, data, dictionary);
            
        }

        public void WriteBinary(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] payloadData, HttpHeaderDictionary dictionary)
        {
            var headerDictionary = new HttpHeaderDictionary(dictionary);
            headerDictionary.Add("Content-Length", payloadData.Length);
            headerDictionary.Add("Content-Type", mimeType.Mime);
            headerDictionary.Add("Connection", "keep-alive");
            var data = HeaderToOctets(method, uri, headerDictionary);
            // Head and payload share one buffer so the stream gets a single Send; a 120-byte head
            // with a 30-byte payload gives 150 bytes, with the payload starting at offset 120.
            var buffer = new byte[data.Length + payloadData.Length];
            Array.Copy(data, buffer, data.Length);
            Array.Copy(payloadData, 0, buffer, data.Length, payloadData.Length);

            _stream.Send(buffer);
        }

        private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
        {
            var headerDictionary = new HttpHeaderDictionary(dictionary);
            headerDictionary.Add("Host", _hostname.HostName);
            var header = HttpRequestHeader.Write(method, uri, headerDictionary);
            return System.Text.Encoding.UTF8.GetBytes(header);
        }
    }
}
