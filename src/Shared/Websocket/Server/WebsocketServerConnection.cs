/*
 * Start must run first: it consumes the HTTP upgrade request and writes the handshake reply. After
 * that, ReadMessage rebuilds client frames into whole messages, answering pings and closes on the
 * way, and SendMessage turns complete lines of outgoing text into frames. Unparsed bytes live in
 * one receive buffer shared by Start, Take and Receive. The send lock keeps frames from different
 * threads from interleaving and makes sure only one close frame is ever sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Websocket.Server
{
    /// <summary>
    /// Server side of an RFC 6455 websocket over an accepted socket: one text message per frame in both directions.
    /// </summary>
    public class WebsocketServerConnection : ITextMessageCommunication
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        private const int OpContinuation = 0x0;
        private const int OpText = 0x1;
        private const int OpBinary = 0x2;
        private const int OpClose = 0x8;
        private const int OpPing = 0x9;
        private const int OpPong = 0xA;

        private readonly ICommunication _communication;
        private readonly string _name;
        private readonly object _sendLock = new object();
        private readonly StringBuilder _sendBuffer = new StringBuilder();

        /// <summary>
        /// Frame bytes that arrive in the same read as the handshake stay here for ReadMessage.
        /// </summary>
        private byte[] _received = new byte[0];
        private bool _closeSent;

        public WebsocketServerConnection(ICommunication communication, string name)
        {
            _communication = communication;
            _name = name;
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers it with 101 Switching Protocols.
        /// </summary>
        public void Start()
        {
            int end;
            // Decodes the whole buffer again on each pass until the blank line that ends the
            // headers has arrived.
            while ((end = Encoding.ASCII.GetString(_received).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
            {
                Receive();
            }

            var request = Encoding.ASCII.GetString(_received, 0, end);
            _received = _received.Skip(end + 4).ToArray();

            var lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Header names match case-insensitively and only the first Sec-WebSocket-Key counts;
            // the value may contain colons, since each line is split only at its first colon.
            var key = lines.Skip(1)
                .Select(line => line.Split(new[] { ':' }, 2))
                .Where(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                .Select(parts => parts[1].Trim())
                .FirstOrDefault();

            // Anything other than a GET that carries a key gets a 400 reply and a closed stream
            // before the exception.
            if (!lines[0].StartsWith("GET ", StringComparison.Ordinal) || string.IsNullOrEmpty(key))
            {
                Log.Warn($"{_name}: not a websocket upgrade request: '{lines[0]}'");
                _communication.Send(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
                _communication.Dispose();
                throw new IOException("Not a websocket upgrade request.");
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                // Accept value: the base64 of the SHA-1 of the client key followed by the fixed
                // GUID, as RFC 6455 requires.
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
            }

            _communication.Send(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                        $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));
            Log.Debug($"{_name}: websocket opened ({lines[0]})");
        }

        /// <summary>
        /// Returns the next text message; answers pings, and throws IOException once the peer closed.
        /// </summary>
        public string ReadMessage()
        {
            var message = new MemoryStream();
            while (true)
            {
                // Byte 0 holds the FIN flag in its top bit and the opcode in its low four bits;
                // byte 1 holds the mask flag in its top bit and a 7-bit length.
                var header = Take(2);
                var fin = (header[0] & 0x80) != 0;
                var opcode = header[0] & 0x0F;
                var masked = (header[1] & 0x80) != 0;
                long length = header[1] & 0x7F;
                // A length of 126 or 127 means the real length follows as a 16-bit or 64-bit
                // big-endian number; e.g. 126 followed by 01 00 gives 256.
                if (length == 126)
                {
                    length = Take(2).Aggregate(0L, (value, b) => (value << 8) | b);
                }
                else if (length == 127)
                {
                    length = Take(8).Aggregate(0L, (value, b) => (value << 8) | b);
                }

                // Client frames must be masked. A 64-bit length with its top bit set reads as
                // negative, and a length over int.MaxValue can't be buffered. In each of these
                // cases the connection ends with close code 1002.
                if (!masked || length > int.MaxValue || length < 0)
                {
                    SendClose(1002);
                    _communication.Dispose();
                    throw new IOException("Websocket protocol error: unmasked or oversized client frame.");
                }

                var mask = Take(4);
                var payload = Take((int) length);
                for (var i = 0; i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }

                switch (opcode)
                {
                    case OpText:
                    case OpBinary:
                    case OpContinuation:
                        // Text, binary and continuation payloads are appended alike, so fragments
                        // join until a frame with FIN set ends the message.
                        message.Write(payload, 0, payload.Length);
                        if (fin)
                        {
                            // Raw line breaks in JSON are whitespace; the line-delimited reader must not see them.
                            return Encoding.UTF8.GetString(message.ToArray()).Replace('\r', ' ').Replace('\n', ' ');
                        }
                        break;
                    // Control frames may arrive between fragments and leave the partly built
                    // message untouched.
                    case OpPing:
                        SendFrame(OpPong, payload);
                        break;
                    case OpPong:
                        break;
                    case OpClose:
                        Log.Debug($"{_name}: websocket closed by peer");
                        // Echoes the peer's status code, or 1000 when its close frame carries
                        // none; e.g. a payload of 03 E9 gives 1001.
                        SendClose(payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 1000);
                        _communication.Dispose();
                        throw new IOException("Websocket closed by peer.");
                    default:
                        SendClose(1002);
                        _communication.Dispose();
                        throw new IOException($"Websocket protocol error: unknown opcode {opcode}.");
                }
            }
        }

        /// <summary>
        /// Buffers the text until a line end and sends each non-empty line as one text frame without the newline.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (_sendLock)
            {
                _sendBuffer.Append(message);
                var text = _sendBuffer.ToString();
                // Only text up to the last newline is sent: "a\nb\r\n\nc" sends "a" and "b", skips
                // the empty line and keeps "c" for later.
                var lineEnd = text.LastIndexOf('\n');
                if (lineEnd < 0)
                {
                    return;
                }

                _sendBuffer.Remove(0, lineEnd + 1);
                foreach (var line in text.Substring(0, lineEnd).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0))
                {
                    SendFrame(OpText, Encoding.UTF8.GetBytes(line));
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Sends a normal close unless one has already gone out; send errors are swallowed
                // so the stream is still disposed.
                SendClose(1000);
            }
            catch (Exception)
            {
                // the connection is already gone
            }

            _communication.Dispose();
        }

        private void SendClose(int statusCode)
        {
            lock (_sendLock)
            {
                // ReadMessage's error paths and Dispose can both reach this point; the flag limits
                // a connection to one close frame.
                if (_closeSent)
                {
                    return;
                }

                _closeSent = true;
                // The status code goes big-endian in two bytes, e.g. 1002 as 03 EA.
                SendFrame(OpClose, new[] { (byte) (statusCode >> 8), (byte) statusCode });
            }
        }

        private void SendFrame(int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte) (0x80 | opcode));
            // A length under 126 fits in the second byte; up to 65535 it is marker 126 plus two
            // bytes, e.g. 300 as 7E 01 2C; anything longer is marker 127 plus eight bytes.
            if (payload.Length < 126)
            {
                frame.WriteByte((byte) payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte) (payload.Length >> 8));
                frame.WriteByte((byte) payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (var shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte) ((long) payload.Length >> shift));
                }
            }

            frame.Write(payload, 0, payload.Length);
            // Callers such as SendMessage and SendClose already hold this lock; Monitor locks are
            // reentrant, so taking it again does not deadlock.
            lock (_sendLock)
            {
                _communication.Send(frame.ToArray());
            }
        }

        private byte[] Take(int count)
        {
            // Blocks on the stream until at least count bytes are buffered, then splits off
            // exactly count bytes.
            while (_received.Length < count)
            {
                Receive();
            }

            var result = _received.Take(count).ToArray();
            _received = _received.Skip(count).ToArray();
            return result;
        }

        private void Receive()
        {
            _received = _received.Concat(_communication.Read()).ToArray();
        }
    }
}
