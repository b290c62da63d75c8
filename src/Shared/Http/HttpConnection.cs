/*
 * Sends one HTTP request over an ICommunication stream and returns the parsed reply. Request holds
 * a lock and has the writer put the complete request on the stream. ReadResponse then pulls chunks
 * and feeds them to one reused response reader until the reader hands back a finished response. A
 * status that is not a success is thrown as a typed exception rather than returned. Dispose closes
 * the stream that the writer also uses.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpConnection : IDisposable
    {
        private readonly ICommunication _stream;
        private readonly HttpRequestWriter _writer;
        private readonly HttpResponseReader _responseReader = new HttpResponseReader();
        /// <summary>
        /// Only one request and its response run at a time, because every call shares the stream
        /// and the reader.
        /// </summary>
        private readonly object _requestLock = new object();

        public HttpConnection(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _writer = new HttpRequestWriter(communication, hostname);
            Hostname = hostname;
        }

        public void Dispose()
        {
            _stream.Dispose();
        }

        public HttpHostname Hostname {get; private set;}

        private HttpResponse ReadResponse(int extraTimeout = 0)
        {
            // The same reader serves every request, so it is cleared before it parses a new reply.
            _responseReader.CleanUp();
            bool reading = true;
            HttpResponse response = null;

            while (reading)
            {
                var data = _stream.Read(extraTimeout);
                response=_responseReader.FeedData(data);
                if (response != null)
                {// we have reached end of data
                    reading = false;
                }
            }
            if (!response.Code.IsSuccess)
            {
                throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers, response.Body);
            }
            return response;
        }
        public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data, HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            lock (_requestLock)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug($"[Request: method {method}, uri {uri}, mimeType {mimeType}]");
                }
                _writer.WriteBinary(method, uri, mimeType, data, dictionary);
                return ReadResponse(extraTimeout);
            }
        }
    }
}
