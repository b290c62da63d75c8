using System;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;

        private string _textBuffer = string.Empty;

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void SendMessage(string message)
        {
            byte[] msg = Encoding.UTF8.GetBytes(message);
           _communication.Send(msg);
        }

        public string ReadMessage()
        {
            while (true)
            {
                var newlineIndex = _textBuffer.IndexOf('\n');
                if (newlineIndex != -1)
                {
                    var msg = _textBuffer.Substring(0, newlineIndex);
                    _textBuffer = _textBuffer.Substring(newlineIndex + 1);
                    return msg;
                }

                var bytes = _communication.Read(0);
                _textBuffer += Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
