/*
 * Binds each incoming connection of a communication server to its own JSON-RPC service instance.
 * Start must run first: it creates the server and subscribes to its connection-open event. Each
 * connection's line-based communication is wrapped as a stream, framed as newline-delimited JSON
 * messages and served until it disconnects. Dispose releases only the communication server, and
 * only if Start created one.
 */
using System;
using System.IO;
using Shared.Base.Stream;
using StreamJsonRpc;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceListener : IDisposable
    {
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;

        private ICommunicationServer _communicationServer;

        public ServiceListener(
            IServiceServerCommunicationFactory communicationServerFactory,
            IJsonRpcServiceOnConnectionFactory serviceFactory)
        {
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Dispose()
        {
            _communicationServer?.Dispose();
        }

        public void Start()
        {
            _communicationServer = _communicationServerFactory.Create(true);
            _communicationServer.OnConnectionOpen += OnConnectionOpen;
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            // Wrap Communication in a Stream
            var stream = new TextLineStreamToMessageCommunication(communication).AsStream("HeadlessRpc");

            // Setup JsonRpc connection
            var handler = new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter());
            // A fresh service object per connection, so state held in a service is not shared
            // between clients.
            var rpc = new JsonRpc(handler, _serviceFactory.CreateService());
            // Each connection owns its JsonRpc; disposing it on disconnect releases that
            // connection's resources without touching others.
            rpc.Disconnected += (sender, e) => rpc.Dispose();
            rpc.StartListening();
        }
    }
}
