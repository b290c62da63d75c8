/*
 * Parses HTTP/1.1 requests incrementally from byte chunks fed in by the caller, returning an
 * HttpRequest once the header and body are complete, and null until then. FeedData appends to a
 * buffer and dispatches on a state. CheckHeader finds the CRLFCRLF that ends the header, parses
 * the request line and fields into a body-less template, and takes the body length from
 * Content-Length, or 0 without it. CheckPayload waits for that many bytes, builds the final
 * request with a UTF-8 body, removes those bytes and returns to waiting for a header, so
 * successive requests on one reader are parsed in turn.
 */
using System;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http.Server
{
    public class HttpRequestReader
    {
        public class FirstLineInfo
        {
            public string Version { get; set; }
            public string Path { get; set; }
            public HttpMethod Method { get; set; }
        }

        /// <summary>
        /// Upper bound on Content-Length, 10 MiB; larger or negative values make CheckHeader throw.
        /// </summary>
        private const int MaxPayloadLength = 10 * 1024 * 1024;

        /// <summary>
        /// Number of unconsumed bytes at the front of _buffer.
        /// </summary>
        private long _bufferPosition;
        private HttpRequestReaderState _state;
        private int _payloadLengthToWaitFor;
        private HttpRequest _lastRequest;
        private byte[] _buffer = new byte[100 * 1024];


        public HttpRequestReader()
        {
            _state = HttpRequestReaderState.WaitingForHeader;
        }

        public HttpRequest FeedData(byte[] data)
        {
            if (data.Length + _bufferPosition > _buffer.Length)
            {
                // Grows by doubling; e.g. a 100 KiB buffer becomes 200 KiB.
                Array.Resize(ref _buffer, _buffer.Length * 2);
            }

            // Add data to buffer.
            Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
            _bufferPosition += data.Length;

            switch (_state)
            {
                case HttpRequestReaderState.WaitingForHeader:
                    return CheckHeader();
                case HttpRequestReaderState.WaitingForPayload:
                    return CheckPayload();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Once _payloadLengthToWaitFor bytes are buffered, they become the UTF-8 body of a new
        /// request built from the stored header template; a length of 0 completes at once.
        /// </summary>
        private HttpRequest CheckPayload()
        {
            // We know the size by now. Wait until we got it.
            if (_bufferPosition < _payloadLengthToWaitFor)
            {
                Debug.Log.Debug(string.Format("We are not done yet. {0} waiting for {1}", _bufferPosition,
                    _payloadLengthToWaitFor));
                return null;
            }

            byte[] data = new byte[_payloadLengthToWaitFor];
            Array.Copy(_buffer, data, _payloadLengthToWaitFor);

            var request = new HttpRequest(_lastRequest.Method, _lastRequest.Headers, _lastRequest.Path,
                Encoding.UTF8.GetString(data));
            Debug.Log.Trace(request.ToString());

            // Bytes after the body stay buffered for the next request.
            SkipBuffer(_payloadLengthToWaitFor);

            _state = HttpRequestReaderState.WaitingForHeader;

            return request;
        }

        /// <summary>
        /// Upper-cases the name first, so "get" and "Get" both map to HttpMethod.Get; any name
        /// other than GET, PUT, DELETE or POST throws ArgumentException.
        /// </summary>
        public static HttpMethod MethodFromString(string method)
        {
            method = method.ToUpper();
            switch (method)
            {
                case "GET":
                    return HttpMethod.Get;
                case "PUT":
                    return HttpMethod.Put;
                case "DELETE":
                    return HttpMethod.Delete;
                case "POST":
                    return HttpMethod.Post;
            }
            throw new ArgumentException("Unknown method: " + method);
        }

        /// <summary>
        /// Expects "METHOD PATH VERSION" split on single spaces, e.g. "GET /status HTTP/1.1"; the
        /// version must be exactly HTTP/1.1.
        /// </summary>
        private static FirstLineInfo ParseFirstLine(string firstLine)
        {
            firstLine = firstLine.Trim();

            string[] parts = firstLine.Split(' ');

            string version = parts[2];
            if (version != "HTTP/1.1")
            {
                throw new ArgumentException("Invalid HTTP version: " + version);
            }

            string path = parts[1];

            HttpMethod method = MethodFromString(parts[0]);

            return new FirstLineInfo
            {
                Version = version,
                Path = path,
                Method = method
            };
        }

        /// <summary>
        /// Splits each LF-separated line at its first colon and trims both sides; a repeated name
        /// keeps its last value.
        /// </summary>
        private static HttpHeaderDictionary ParseDictionary(string headers)
        {
            string[] lines = headers.Split('\n');

            var dictionary = new HttpHeaderDictionary();

            foreach (string line in lines)
            {
                int indexOfColumn = line.IndexOf(':');

                string key = line.Substring(0, indexOfColumn).Trim();
                string value = line.Substring(indexOfColumn + 1).Trim();

                dictionary.Add(key, value);
            }

            return dictionary;
        }

        /// <summary>
        /// Trims the header text, parses its first line as the request line and the rest as fields,
        /// and leaves the body null.
        /// </summary>
        private HttpRequest VerifyHeader(string headerString)
        {
            string data = headerString.Trim();

            int firstLinebreakIndex = data.IndexOf('\n');

            string firstLine = data.Substring(0, firstLinebreakIndex);
            firstLine = firstLine.Trim();

            HttpHeaderDictionary dictionary = ParseDictionary(data.Substring(firstLinebreakIndex + 1));

            FirstLineInfo firstLineInfo = ParseFirstLine(firstLine);
            var uri = new HttpUri(firstLineInfo.Path);

            var request = new HttpRequest(firstLineInfo.Method, dictionary, uri, null);

            return request;
        }

        /// <summary>
        /// Shifts the remaining bytes to index 0 after octetLength of them are consumed.
        /// </summary>
        private void SkipBuffer(int octetLength)
        {
            _bufferPosition -= octetLength;
            Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
        }

        private HttpRequest CheckHeader()
        {
            byte[] data = new byte[_bufferPosition];
            Array.Copy(_buffer, data, _bufferPosition);

            // Latin-1 gives one char per byte, so the match index is also the byte offset of the
            // blank line.
            int headerEnd = Encoding.Latin1.GetString(data, 0, data.Length).IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd != -1)
            {
                // We possibly have an entire header
                var headerData = new byte[headerEnd];
                Array.Copy(data, headerData, headerEnd);

                string headerString = Encoding.UTF8.GetString(headerData, 0, headerData.Length);
                // Skip the number of bytes used.
                SkipBuffer(headerEnd + 4);

                _lastRequest = VerifyHeader(headerString);

                if (_lastRequest.Headers.Exists("Content-Length"))
                {
                    // Get the payload size
                    _lastRequest.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
                    // Exists has already checked the name, so GetInt returns true here; the range
                    // check rejects e.g. 20971520 (20 MiB) or -1.
                    if (_payloadLengthToWaitFor < 0 || _payloadLengthToWaitFor > MaxPayloadLength)
                    {
                        throw new ArgumentException("Invalid Content-Length: " + _payloadLengthToWaitFor);
                    }
                }
                else
                {
                    _payloadLengthToWaitFor = 0;
                }

                // Start to wait for the payload
                _state = HttpRequestReaderState.WaitingForPayload;
                Debug.Log.Info("Parsed HTTP header. Waiting for payload.");
                // The payload is checked at once, because the same feed may already hold the whole
                // body.
                return CheckPayload();
            }

            // We don't actually have enough to form a header yet
            return null;
        }
    }
}
