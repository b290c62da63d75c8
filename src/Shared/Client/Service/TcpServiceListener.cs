/*
 * Accepts TCP connections for the local service on a given port. Each connection is wrapped in a
 * websocket server connection on a pool task and handed to a LiveAppHandler. The quit flag is
 * passed to both the socket listener and the handler. Disposing disposes the listener and then the
 * handler, and the parameterless Dispose kills open connections.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Openssl.Server;
using Shared.Utility;
using Shared.Websocket.Server;

namespace Shared.Client.Service
{
    public class TcpServiceListener : IServiceListener, IDisposable
    {
        private readonly TcpSocketListener _tcpListener;
        private readonly LiveAppHandler _liveAppHandler;

        public TcpServiceListener(IActionCenterConsumer actionCenter, int port, bool quitOnConnectionLost)
        {
            _liveAppHandler = new LiveAppHandler(actionCenter, quitOnConnectionLost, false);
            _tcpListener = new TcpSocketListener(port, "Service", quitOnConnectionLost);
            _tcpListener.OnConnectionOpen += Listener_OnConnectionOpen;
        }

        /// <summary>
        /// The listener is disposed before the handler. killConnections is passed only to the
        /// handler.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            _tcpListener.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Start()
        {
            _tcpListener.Start();
        }

        private void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            // The websocket setup runs on a pool task, so the listener's connection callback
            // returns immediately.
            Task.Run(() =>
            {
                var wsInterface = new WebsocketServerConnection(octetCommunication,"Service Listener");
                wsInterface.Start();
                // A null result means no live app took the connection, so the raw connection is
                // disposed here.
                if (_liveAppHandler.CreateLiveApp(wsInterface) == null)
                {
                    octetCommunication.Dispose();
                }
            });
        }
    }
}
