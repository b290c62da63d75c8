/*
 * Parses HTTP/1.1 responses incrementally from byte chunks fed in by the caller, returning a
 * complete HttpResponse once the header and the whole body have arrived, and null until then.
 * FeedData appends to a growing buffer and dispatches on a state. CheckHeader finds the blank line
 * that ends the header, parses the status line and fields, then takes the body length from a 204
 * status, chunked Transfer-Encoding, Content-Length, or zero. CheckPayload and CheckChunkedSize
 * consume the buffer and copy body bytes into a MemoryStream, alternating for chunked bodies,
 * until PayloadIsDone builds the response and resets to waiting for the next header.
 */
using System;
using System.IO;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponseReader
    {
        public class FirstLineInfo
        {
            public string Version { get; set; }
            public HttpResponseCode Code { get; set; }
            public string ResponseText { get; set; }
        }

        /// <summary>
        /// Holds received but unconsumed bytes from index 0 up to _bufferPosition; it starts at 100
        /// KiB and grows on demand.
        /// </summary>
        private byte[] _buffer = new byte[100 * 1024];
        private int _bufferPosition;
        private HttpReaderState _state;
        /// <summary>
        /// Number of bytes the current body or chunk needs before CheckPayload can consume it.
        /// </summary>
        private int _payloadLengthToWaitFor;
        /// <summary>
        /// Header-only response with a null body, built from the current header; PayloadIsDone
        /// copies its fields into the final response.
        /// </summary>
        private HttpResponse _lastResponse;
        private bool _payloadIsChunked;
        /// <summary>
        /// Collects body bytes across chunks; it is created for each header and set to null when
        /// the response is done.
        /// </summary>
        private MemoryStream _memoryStream;
        /// <summary>
        /// Number of chunks already consumed in the current chunked body; after the first chunk,
        /// each size line is preceded by the CRLF that ended the previous chunk's data.
        /// </summary>
        private int _chunkCount;

        public HttpResponseReader()
        {
            _state = HttpReaderState.WaitingForHeader;
        }

        /// <summary>
        /// Only drops buffered bytes; the state and payload fields are left as they are.
        /// </summary>
        public void CleanUp()
        {
            _bufferPosition = 0;
        }

        public HttpResponse FeedData(byte[] data)
        {
            // Leading CR and LF bytes are stripped only at the very start of a new response, when
            // nothing is buffered yet.
            if (_state == HttpReaderState.WaitingForHeader && _bufferPosition == 0)
            {
                data = SkipToStart(data);
            }

            if (data.Length + _bufferPosition > _buffer.Length)
            {
                // Grows to double the size or to exactly what is needed, whichever is larger; e.g.
                // a 100 KiB buffer holding 90 KiB that receives 300 KiB becomes 390 KiB.
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _bufferPosition + data.Length));
            }

            // Add data to buffer.
            Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
            _bufferPosition += data.Length;

            // Each state handler examines the whole buffer, not just the new bytes, and returns
            // null while more data is needed.
            switch (_state)
            {
                case HttpReaderState.WaitingForHeader:
                    return CheckHeader();
                case HttpReaderState.WaitingForPayload:
                    return CheckPayload();
                case HttpReaderState.WaitingForChunkedSize:
                    return CheckChunkedSize();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Drops leading bytes 10 and 13 (LF and CR); e.g. CR LF "HTTP..." yields the data from
        /// "HTTP" on, and input made only of newlines gives an empty array.
        /// </summary>
        private static byte[] SkipToStart(byte[] data)
        {
            // "\n" for the case of ubuntu 16.04
            int startIndex = 0;
            foreach (byte b in data)
            {
                if (b != 10 && b != 13)
                {
                    // Only skip 10 and 13
                    break;
                }
                ++startIndex;
            }

            if (startIndex == 0)
            {
                return data;
            }

            if (startIndex == data.Length)
            {
                return new byte[0];
            }

            var datablock = new byte[data.Length - startIndex];
            Array.Copy(data, startIndex, datablock, 0, datablock.Length);

            return datablock;
        }

        /// <summary>
        /// Parses one hex chunk-size line at the front of the buffer; a non-zero size switches to
        /// WaitingForPayload for that many bytes, and zero ends the body.
        /// </summary>
        private HttpResponse CheckChunkedSize()
        {
            // We need atleast two bytes to know that there is going to be a chunk size 
            // available to parse
            if (_bufferPosition < 2)
            {
                return null;
            }

            byte[] data = new byte[_bufferPosition];
            Array.Copy(_buffer, data, _bufferPosition);

            string chunkedData = Encoding.UTF8.GetString(data, 0, data.Length);

            // After the first chunk the buffer begins with the CRLF that follows chunk data, so
            // the search for the end of the size line starts past it.
            int startPosition = _chunkCount > 0 ? 2 : 0;
            int sizeStart = 0;
            int lineEnd = chunkedData.IndexOf("\r\n", startPosition, StringComparison.Ordinal);
            if (lineEnd == -1)
            {
                return null;
            }

            // When the buffer starts with CRLF, the size digits begin at index 2 and lineEnd
            // becomes a length for Substring; e.g. "\r\n1a\r\n" gives lineEnd 4, then length 2,
            // and "1a" parses as 26.
            if (chunkedData.StartsWith("\r\n", StringComparison.Ordinal))
            {
                sizeStart = "\r\n".Length;
                lineEnd = lineEnd - "\r\n".Length;
            }

            int chunkSize = int.Parse(chunkedData.Substring(sizeStart, lineEnd).Trim(),
                System.Globalization.NumberStyles.HexNumber);
            // Removes the size line and, for later chunks, its leading CRLF; e.g. 6 bytes for
            // "\r\n1a\r\n", or 4 bytes for a first line "1a\r\n".
            SkipBuffer(lineEnd + 2 + startPosition);
            // 0 = done
            if (chunkSize == 0)
            {
                // After a zero-size line that follows real chunks, whatever is left in the buffer
                // is discarded before the response is built.
                if (_chunkCount > 0)
                {
                    if (_bufferPosition != 0)
                    {
                        SkipBuffer(_bufferPosition);
                    }
                }

                return PayloadIsDone();
            }

            // Chunk data goes through the same CheckPayload path as a Content-Length body.
            _state = HttpReaderState.WaitingForPayload;
            _payloadLengthToWaitFor = chunkSize;
            return CheckPayload();
        }

        /// <summary>
        /// Once _payloadLengthToWaitFor bytes are buffered, moves exactly that many into the body
        /// stream; with a length of 0 this completes immediately.
        /// </summary>
        private HttpResponse CheckPayload()
        {
            // We know the size by now. Wait until we got it.
            if (_bufferPosition < _payloadLengthToWaitFor)
            {
                Debug.Log.Trace(string.Format("We are not done yet. {0} waiting for {1}", _bufferPosition,
                    _payloadLengthToWaitFor));
                return null;
            }

            byte[] data = new byte[_payloadLengthToWaitFor];
            Array.Copy(_buffer, data, _payloadLengthToWaitFor);
            _memoryStream.Write(data, 0, data.Length);
            _memoryStream.Flush();

            SkipBuffer(_payloadLengthToWaitFor);

            // A chunked body goes straight back to read the next size line, because its bytes may
            // already be buffered.
            if (_payloadIsChunked)
            {
                ++_chunkCount;
                _state = HttpReaderState.WaitingForChunkedSize;
                return CheckChunkedSize();
            }

            return PayloadIsDone();
        }

        /// <summary>
        /// Decodes all collected body bytes as UTF-8 and combines them with the stored header
        /// fields.
        /// </summary>
        private HttpResponse PayloadIsDone()
        {
            // We have the whole package. Return response
            byte[] totalData = new byte[_memoryStream.Length];
            _memoryStream.Seek(0, SeekOrigin.Begin);
            _memoryStream.Read(totalData, 0, totalData.Length);
            string body = Encoding.UTF8.GetString(totalData, 0, totalData.Length);

            HttpResponse response = new HttpResponse(_lastResponse.Headers, _lastResponse.Code,
                _lastResponse.CodeText, body, _lastResponse.Version);
            // Clearing the stream and the length and returning to WaitingForHeader readies the
            // reader for the next response; CheckHeader creates a fresh stream.
            _memoryStream = null;
            _payloadLengthToWaitFor = 0;

            _state = HttpReaderState.WaitingForHeader;

            return response;
        }

        /// <summary>
        /// Splits a status line such as "HTTP/1.1 404 Not Found" into version "HTTP/1.1", code 404
        /// and text "Not Found"; a line with no reason text leaves the text empty.
        /// </summary>
        private static FirstLineInfo ParseFirstLine(string firstLine)
        {
            firstLine = firstLine.Trim();
            int indexFirstSpace = firstLine.IndexOf(' ');
            string version = firstLine.Substring(0, indexFirstSpace);

            firstLine = firstLine.Substring(indexFirstSpace + 1).Trim();
            int indexSecondSpace = firstLine.IndexOf(' ');

            string rcodeStr = firstLine;
            string rcodeText = "";
            if (indexSecondSpace != -1)
            {
                rcodeStr = firstLine.Substring(0, indexSecondSpace);
                rcodeText = firstLine.Substring(indexSecondSpace).Trim();
            }

            int rcodeInt;
            // A non-numeric code raises IOException naming the bad token.
            if (!int.TryParse(rcodeStr, out rcodeInt))
            {
                throw new IOException("Could not parse response code '" + rcodeStr + "' from string '" + firstLine + "'");
            }

            var rcode = new HttpResponseCode(rcodeInt);

            return new FirstLineInfo
            {
                Version = version,
                Code = rcode,
                ResponseText = rcodeText
            };
        }

        /// <summary>
        /// Reads "Name: value" lines split on LF and trimmed of CR; empty lines are skipped, and a
        /// repeated name keeps its last value.
        /// </summary>
        private static HttpHeaderDictionary ParseDictionary(string headers)
        {
            string[] lines = headers.Split('\n');

            var dictionary = new HttpHeaderDictionary();

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();

                if (line.Length == 0)
                {
                    continue;
                }

                // Only the first colon separates name from value, so a value such as a time or URL
                // keeps its own colons.
                int indexOfColumn = line.IndexOf(':');
                string key = line.Substring(0, indexOfColumn).Trim();

                // Could be: www-authenticate: Negotiate 
                string value = line.Substring(indexOfColumn + 1).Trim();

                dictionary.Add(key, value);
            }

            return dictionary;
        }

        /// <summary>
        /// Treats the first line of the header text as the status line and the rest as fields, and
        /// returns a response with a null body to serve as a template.
        /// </summary>
        private HttpResponse VerifyHeader(string headerString)
        {
            int firstLinebreakIndex = headerString.IndexOf('\n');

            string firstLine = headerString.Substring(0, firstLinebreakIndex);
            firstLine = firstLine.Trim();

            HttpHeaderDictionary dictionary =
                ParseDictionary(headerString.Substring(firstLinebreakIndex + 1));

            FirstLineInfo firstLineInfo = ParseFirstLine(firstLine);

            return new HttpResponse(dictionary, firstLineInfo.Code, firstLineInfo.ResponseText, null,
                firstLineInfo.Version);
        }

        /// <summary>
        /// Discards the first octetLength bytes by shifting the rest to index 0; e.g. with 10 bytes
        /// buffered, skipping 4 leaves 6 that start at old index 4.
        /// </summary>
        private void SkipBuffer(int octetLength)
        {
            _bufferPosition -= octetLength;
            Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
        }

        private HttpResponse CheckHeader()
        {
            byte[] data = new byte[_bufferPosition];
            Array.Copy(_buffer, data, _bufferPosition);

            // Latin-1 maps each byte to one char, so the string index of CRLFCRLF equals its byte
            // offset even when the header holds multi-byte UTF-8.
            int headerEnd = Encoding.Latin1.GetString(data, 0, data.Length)
                .IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd != -1)
            {
                _memoryStream = new MemoryStream();
                // We possibly have an entire header
                var headerData = new byte[headerEnd];
                Array.Copy(data, headerData, headerEnd);

                // The header is decoded as UTF-8 here; after this the header and its 4-byte
                // terminator are dropped, so the buffer starts at the body.
                string headerString = Encoding.UTF8.GetString(headerData, 0, headerData.Length);

                // Skip the number of bytes used.
                SkipBuffer(headerEnd + 4);

                _lastResponse = VerifyHeader(headerString);

                // For any version other than HTTP/1.1 this returns null and the state stays
                // WaitingForHeader.
                if (_lastResponse.Version != "HTTP/1.1")
                {
                    // Not supported.
                    return null;
                }

                _payloadIsChunked = false;
                // A 204 response has no body, so the length is forced to 0 whatever Content-Length
                // says.
                if (_lastResponse.Code.Code == 204)
                {
                    // Special case. No content.
                    // http://stackoverflow.com/questions/6387869/error-http-content-length-header-and-204-no-content-http-status-code
                    _payloadLengthToWaitFor = 0;
                }
                else if (_lastResponse.Headers.Exists("Transfer-Encoding"))
                {
                    string transferEncoding = _lastResponse.Headers.GetString("Transfer-Encoding");
                    transferEncoding = transferEncoding.Trim();
                    // Transfer-Encoding takes precedence over Content-Length; it counts as chunked
                    // only if the trimmed value is "chunked" in any letter case.
                    _payloadIsChunked = transferEncoding.ToLower() == "chunked";
                    _chunkCount = 0;
                }
                else if (_lastResponse.Headers.Exists("Content-Length"))
                {
                    // Get the payload size
                    if (!_lastResponse.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor))
                    {
                        throw new IOException("Invalid content length.");
                    }
                }
                else
                {
                    // With neither header, the body is taken as empty.
                    _payloadLengthToWaitFor = 0;
                }

                // Start to wait for the payload
                if (_payloadIsChunked)
                {
                    // The body handlers are called at once, because the same feed may already
                    // contain the body.
                    _state = HttpReaderState.WaitingForChunkedSize;
                    return CheckChunkedSize();
                }

                _state = HttpReaderState.WaitingForPayload;
                return CheckPayload();
            }

            // We don't actually have enough to form a header yet
            return null;
        }
    }
}
