/*
 * Adapts a line-oriented text message channel to a byte Stream. Each Write decodes its bytes as
 * UTF-8 and sends them as one message. Each Read takes one message, adds back a newline and hands
 * out its UTF-8 bytes, keeping bytes that don't fit for the next Read. Length, position, seeking
 * and resizing throw, and report disposal first once Close has run.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Base.Stream
{
    public class CommunicationTextLineStream : System.IO.Stream, IDisposableObservable
    {
        /// <summary>
        /// Bytes of the current message left over from a Read whose count was too small; when
        /// empty, the next Read fetches a fresh message.
        /// </summary>
        private byte[] _readBuffer = new byte[0];
        private readonly ITextMessageCommunication _textCommunication;
        private readonly string _debugName;

        public override bool CanRead { get; } = true;

        /// <summary>
        /// Has no initializer, so it stays false and the stream reports itself as non-seekable.
        /// </summary>
        public override bool CanSeek { get; }

        public override bool CanWrite { get; } = true;

        public override long Length => throw ThrowDisposedOr(new NotSupportedException());

        public override long Position
        {
            get => throw ThrowDisposedOr(new NotSupportedException());
            set => throw ThrowDisposedOr(new NotSupportedException());
        }

        public bool IsDisposed { get; private set; }

        public CommunicationTextLineStream(ITextMessageCommunication textCommunication, string debugName = "stream")
        {
            _textCommunication = textCommunication;
            _debugName = debugName;
        }

        public override void Close()
        {
            // Set before the channel is disposed, so later Length, Position, Seek and SetLength
            // calls report disposal instead of NotSupportedException.
            IsDisposed = true;

            _textCommunication.Dispose();
            base.Close();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            string result;
            var utf8 = new UTF8Encoding();
            if (_readBuffer.Length == 0)
            {
                result = _textCommunication.ReadMessage();
                // Messages arrive without their line ending, so one is added back to keep line
                // boundaries visible to the reader.
                result += "\n";
            }
            else
            {
                // Leftover bytes are decoded back to a string so the same sizing logic below
                // applies to them.
                result = utf8.GetString(_readBuffer);
            }

            Log.Trace($"{_debugName} received '{result}'");

            // GetMaxByteCount is a cheap worst-case bound; the exact GetByteCount is computed only
            // when that bound exceeds count. If everything fits, all bytes are written and the
            // leftover is cleared.
            if (utf8.GetMaxByteCount(result.Length) <= count ||
                utf8.GetByteCount(result) <= count)
            {
                _readBuffer = new byte[0];
                return utf8.GetBytes(result, 0, result.Length, buffer, offset);
            }

            // Too long for count: the first count bytes are returned and the rest kept. Example:
            // "hello" plus the added newline is 6 bytes; with count 4, "hell" is returned and 2
            // bytes wait for the next Read, which returns 2.
            var bytes = utf8.GetBytes(result);
            Array.Copy(bytes, 0, buffer, offset, count);

            var restLength = bytes.Length - count;
            var extraBuffer = new byte[restLength];
            Array.Copy(bytes, count, extraBuffer, 0, restLength);

            _readBuffer = extraBuffer;
            return count;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Runs the blocking Read on the thread pool; the token can stop it only before it
            // starts, not while ReadMessage waits.
            return Task.Run(() =>
            {
                return Read(buffer, offset, count);
            }, cancellationToken);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var message = Encoding.UTF8.GetString(buffer, offset, count);
            Log.Trace($"{_debugName} writing '{message}'");

            // The decoded text goes out as one message, with no newline added.
            _textCommunication.SendMessage(message);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                Write(buffer, offset, count);
                return true;
            }, cancellationToken);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw ThrowDisposedOr(new NotSupportedException());
        }

        public override void SetLength(long value)
        {
            throw ThrowDisposedOr(new NotSupportedException());
        }

        /// <summary>
        /// Always throws: Verify.NotDisposed throws if the stream is disposed, otherwise ex is
        /// thrown. The Exception return type lets callers write throw ThrowDisposedOr(...) in
        /// expression-bodied members.
        /// </summary>
        private Exception ThrowDisposedOr(Exception ex)
        {
            Verify.NotDisposed(this);
            throw ex;
        }
    }
}
