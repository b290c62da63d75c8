/*
 * Adapts the control channel of one site, relayed through the VPN driver, to a text message
 * stream. Outgoing text is buffered until a newline, and each complete non-blank line is parsed as
 * JSON and sent with the site id. Incoming messages for the site are queued as compact JSON
 * strings. A control-channel error for the site, a lost driver connection or Dispose closes the
 * channel, and reads then fail with IOException.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The control channel of one site, relayed by the VPN driver: one JSON message per line.
    /// </summary>
    public class VpnDriverControlChannel : ITextMessageCommunication
    {
        private readonly IVpnDriverControlChannelCommunication _communication;
        private readonly string _siteId;
        private readonly MessageQueue<string> _messages = new MessageQueue<string>();
        private readonly StringBuilder _sendBuffer = new StringBuilder();
        /// <summary>
        /// Once set it stays set; the channel does not reopen.
        /// </summary>
        private bool _closed;

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication communication, string siteId)
        {
            _communication = communication;
            _siteId = siteId;
            _communication.OnControlChannelMessageReceived += HandleMessage;
            _communication.OnControlChannelErrorReceived += HandleError;
            _communication.OnConnectionChanged += HandleConnectionChanged;
        }

        public void SendMessage(string message)
        {
            // The lock keeps concurrent senders from mixing their partial lines in the buffer.
            lock (_sendBuffer)
            {
                _sendBuffer.Append(message);
                var text = _sendBuffer.ToString();
                // Only text up to the last newline is sent. For example, appending {"a":1}\n{"b"
                // sends {"a":1} and keeps {"b" until a later newline.
                var newline = text.LastIndexOf('\n');
                if (newline < 0)
                {
                    return;
                }

                _sendBuffer.Remove(0, newline + 1);
                foreach (var line in text.Substring(0, newline).Split('\n'))
                {
                    // Blank lines between messages are skipped.
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        _communication.SendControlChannelMessage(new VpnDriverControlChannelMessageContract
                        {
                            SiteId = _siteId,
                            Message = JToken.Parse(line)
                        });
                    }
                }
            }
        }

        public string ReadMessage()
        {
            // A closed channel, or a null from the queue, ends reading.
            var message = _closed ? null : _messages.Dequeue();
            if (message == null)
            {
                throw new IOException($"Control channel of '{_siteId}' is closed.");
            }
            return message;
        }

        public void Dispose()
        {
            // Handlers are removed before closing, so no message is queued after Dispose.
            _communication.OnControlChannelMessageReceived -= HandleMessage;
            _communication.OnControlChannelErrorReceived -= HandleError;
            _communication.OnConnectionChanged -= HandleConnectionChanged;
            Close();
        }

        private void HandleMessage(string siteId, object message)
        {
            if (siteId == _siteId)
            {
                // Tokens are written without indentation, so each queued message is a single line.
                _messages.Enqueue(message is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(message));
            }
        }

        private void HandleError(string siteId)
        {
            if (siteId == _siteId)
            {
                Close();
            }
        }

        private void HandleConnectionChanged(bool connected)
        {
            if (!connected)
            {
                Close();
            }
        }

        private void Close()
        {
            _closed = true;
            // Releases the queue, so a reader waiting in Dequeue can return.
            _messages.Release();
        }
    }
}
