/*
 * Accepts TCP connections on the loopback address at a given port and hands each one to
 * OnConnectionOpen as a SocketCommunication. Start opens the listener, then runs a background
 * accept loop tied to a cancellation token. With quitOnConnectionLost set, the loop ends after the
 * first accepted connection. Dispose clears _running and cancels the token, whose registered
 * callback stops the listener so that a pending accept ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Openssl.Server
{
    public class TcpSocketListener : ICommunicationServer
    {
        private readonly int _port;
        private TcpListener _tcpListener;
        public event ConnectionOpenDelegate OnConnectionOpen;
        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Tells a shutdown from a failure: a SocketException while it is true rebuilds the
        /// listener, and while it is false the exception is ignored.
        /// </summary>
        private bool _running;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
            _port = port;
        }

        public void Dispose()
        {
            Log.Debug(LogExtensions.CreateCallerLog(_name, $"Disposing"));
            _running = false;
            _tokenSource.Cancel();
        }

        public void Start()
        {
            StartNewListener();
            StartAcceptTask(_tokenSource.Token);
        }

        private void StartAcceptTask(CancellationToken cancellationToken)
        {
            _running = true;
            Task.Run(async () =>
            {
                // Stopping the listener on cancel is what releases an accept that is still
                // waiting, because the loop condition is checked only between accepts.
                cancellationToken.Register(() =>
                {
                    Log.Debug(LogExtensions.CreateCallerLog(_name, $"Stop listening on '{_port}'."));
                    _tcpListener.Stop();
                    _tcpListener.Server.Dispose();
                });
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var tcpSocket = await _tcpListener.AcceptSocketAsync();
                        if (tcpSocket != null)
                        {
                            NotifyOnConnectionOpen(new SocketCommunication(tcpSocket, _name));
                            // In this mode one client is served per Start; the loop exits and no
                            // further accept is made.
                            if (_quitOnConnectionLost)
                            {
                                _running = false;
                                break;
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        if (_running)
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_name, $"Listener stopped working unexpectedly: '{e.Message}'."));
                            // A new listener replaces the failed one on the same port and the loop
                            // keeps accepting; if the new listener cannot start, its IOException
                            // escapes the task.
                            StartNewListener();
                        }
                    }
                }
            }, cancellationToken);
        }

        private void StartNewListener()
        {
            try
            {
                Log.Debug(LogExtensions.CreateCallerLog(_name, $"Prepare listening."));
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Loopback, _port));
                // A time-to-live of 1 keeps packets sent from this socket within the local network
                // segment.
                _tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, 1);
                _tcpListener.Start();
                Log.Debug(LogExtensions.CreateCallerLog(_name, $"Started listening."));
            }
            catch (SocketException e)
            {
                Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Couldn't listen to port: '{_port}' due to '{e.Message}'."));
                // Socket failures on start surface as an IOException naming the port, so callers
                // handle them like other I/O errors; other exceptions are rethrown unchanged.
                throw new IOException($"Couldn't listen to port: '{_port}'");
            }
            catch (Exception e)
            {
                Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Error during listener start: '{e.Message}'."));
                throw;
            }
        }

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
