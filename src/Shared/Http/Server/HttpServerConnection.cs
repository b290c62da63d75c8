/*
 * Serves one client connection in a loop: it reads bytes from the stream and feeds them to a
 * request reader. Each complete request is passed to the executor, and its response is written
 * back. The loop runs until Dispose clears the running flag or any read, parse or write throws.
 * The stream is always disposed when Process returns.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server
{
    public class HttpServerConnection : IDisposable
    {
        private readonly HttpRequestReader _reader;
        private readonly IHttpExecutor _executor;
        private readonly ICommunication _stream;
        private bool _running = true;

        public HttpServerConnection(ICommunication communication, IHttpExecutor executor)
        {
            _reader = new HttpRequestReader();
            _executor = executor;
            _stream = communication;
        }

        /// <summary>
        /// Only clears the flag, so the loop stops after its current pass; a Read that is blocked
        /// is not interrupted.
        /// </summary>
        public void Dispose()
        {
            _running = false;
        }

        public void Process()
        {
            try
            {
                while (_running)
                {
                    byte[] data = _stream.Read(15);
                    // A null result means there is no request to answer yet, so the loop goes back
                    // to reading.
                    HttpRequest request = _reader.FeedData(data);
                    if (request != null)
                    {
                        HttpResponse response;
                        try
                        {
                            response = _executor.Execute(request);
                        }
                        catch (Exception e)
                        {
                            Debug.Log.Error("Error occurred on SAML authentication: " + e?.ToString());
                            var headers = new HttpHeaderDictionary();
                            headers.Add("Content-Type", "text");
                            response = new HttpResponse(headers,
                                new HttpResponseCode(500),
                                "Error",
                                "An error occurred. Please try again.",
                                "");
                        }


                        HttpResponseWriter.WriteResponse(_stream, response);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log.Debug("HTTP Server connection has died. " + e.Message);
            }

            // This runs after both a normal exit and an exception, since the catch above does not
            // rethrow.
            _stream.Dispose();
        }
    }
}
