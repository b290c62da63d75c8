using Shared.Base.Stream.Interfaces;
using Shared.Openssl.Server;
using Shared.Service.Interfaces;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// The configurator link: a started listener on 127.0.0.1:port that keeps accepting configurators.
    /// </summary>
    public class TcpServerCommunicationFactory : IServiceServerCommunicationFactory
    {
        private readonly int _port;

        public TcpServerCommunicationFactory(int port)
        {
            _port = port;
        }

        /// <param name="restrictAccess">only this machine may connect: TcpSocketListener binds 127.0.0.1 only, so every listener it makes is restricted</param>
        public ICommunicationServer Create(bool restrictAccess)
        {
            var listener = new TcpSocketListener(_port, "Configurator", false);
            // Started here rather than by the caller, so the returned listener already accepts
            // configurators on the port.
            listener.Start();
            return listener;
        }
    }
}
