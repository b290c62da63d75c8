using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Openssl;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// The link to the VPN driver daemon: a TCP connection to 127.0.0.1:port carrying one text message per line.
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly int _port;

        public TcpTextCommunicationFactory(int port)
        {
            _port = port;
        }

        public ITextMessageCommunication Create()
        {
            var socket = new SocketCommunication(new Uri($"http://127.0.0.1:{_port}"), null, "VPN driver");
            // Connected before it is wrapped, so the returned communication is ready to carry
            // lines at once.
            socket.Connect();
            return new TextLineStreamToMessageCommunication(socket);
        }
    }
}
