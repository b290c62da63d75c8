/*
 * Turns a byte channel into newline-delimited text messages. SendMessage sends the message's UTF-8
 * bytes unchanged. ReadMessage returns the text before the next newline, reading and decoding more
 * bytes until one arrives, and keeps what follows in _textBuffer for later calls.
 */
using System;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;
        /// <summary>
        /// A stateful decoder, so a multibyte character split across two reads is held back and
        /// completed by the next read.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

        private string _textBuffer = string.Empty;

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void SendMessage(string message)
        {
            _communication.Send(Encoding.UTF8.GetBytes(message));
        }

        public string ReadMessage()
        {
            while (true)
            {
                var newlineIndex = _textBuffer.IndexOf('\n');
                if (newlineIndex != -1)
                {
                    // Example: a buffer holding "ab", newline, "cd" returns "ab" and keeps "cd";
                    // the newline itself is dropped.
                    var msg = _textBuffer.Substring(0, newlineIndex);
                    _textBuffer = _textBuffer.Substring(newlineIndex + 1);
                    return msg;
                }

                var bytes = _communication.Read(0);
                var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
                _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                _textBuffer += new string(chars);
            }
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
