/*
 * Provides ICommunication over a plain TCP socket, either wrapping one that was already accepted
 * or creating an IPv4 socket for a URL and connecting it with a timeout. Send and Read demand a
 * connected socket. On a socket error, a short write or a closed peer, they dispose the socket and
 * throw IOException, so the instance cannot be used afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http;

namespace Shared.Openssl
{
    public class SocketCommunication : ICommunication
    {
        private readonly string _debugName;
        private readonly Uri _url;
        private readonly int _timeout;
        private Socket _socket;

        /// <summary>
        /// This overload leaves _url null and _timeout at 0, so it suits sockets that are already
        /// connected.
        /// </summary>
        public SocketCommunication(Socket socket, string debugName)
        {
            _socket = socket;
            _debugName = debugName;
        }

        public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
        {
            // The timeout is given in seconds and stored in milliseconds: 5 becomes 5000, and null
            // stays null through the multiply and falls back to 10000.
            _timeout = (timeout * 1000) ?? 10000;
        }

        public SocketCommunication(Uri url, int? timeout, string debugName)
        {
            _url = url;
            _timeout = (timeout * 1000) ?? 10000;
            // InterNetwork limits this socket to IPv4; only sends get the timeout, and reads block
            // until data arrives or the peer closes.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = _timeout
            };
            _debugName = debugName;
        }


        public void Connect(string ipAddress = null)
        {
            // An explicit address replaces the URL host, but the URL port is always used, so this
            // needs the URL constructor.
            Connect(new DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
        }

        public void Connect(EndPoint endPoint)
        {
            if (_socket == null)
            {
                throw new IOException("No socket?");
            }
            if (_socket.Connected)
            {
                throw new InvalidOperationException("There is already existing handle.");
            }
            // This is done this way to support timeout
            IAsyncResult result;
            var dns = endPoint as DnsEndPoint;
            if (dns != null)
            {
                result = _socket.BeginConnect(dns.Host, dns.Port, null, null);
            }
            else
            {
                result = _socket.BeginConnect(endPoint, null, null);
            }
            // WaitOne returns false when the connect hasn't finished within _timeout milliseconds.
            // EndConnect raises a refused or failed connect as a SocketException, which ends in
            // the same failure.
            var success = result.AsyncWaitHandle.WaitOne(_timeout);
            try
            {
                if (success)
                {
                    _socket.EndConnect(result);
                }
            }
            catch (SocketException e)
            {
                Log.Debug("Connect [" + _debugName + "] Exception: " + e.Message);
                success = false;
            }

            if (!success)
            {
                Log.Debug("Connect [" + _debugName + "]: Connection failed.");
                throw new IOException("Connection failed.");
            }
        }

        public void Dispose()
        {
            // A second call does nothing because _socket is set to null. Errors from Shutdown or
            // Close are ignored, so the reference is always cleared.
            if (_socket == null) return;
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
                _socket.Close();
            }
            catch
            {
                // ignored
            }
            _socket = null;
        }

        public void Send(byte[] data)
        {
            if (_socket == null || !_socket.Connected)
            {
                throw new IOException("Socket is not connected.");
            }
            try
            {
                int octetsWritten = _socket.Send(data);
                // A short send is treated as a lost connection, and the socket is disposed before
                // the throw.
                if (octetsWritten != data.Length)
                {
                    Dispose();
                    Log.Debug($"Send [{_debugName}]: error octetswritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                    throw new IOException("Connection lost.");
                }
            }
            catch (SocketException se)
            {
                Dispose();
                Log.Debug("Send [" + _debugName + "]: Connection died. " + se.Message);
                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_socket == null || !_socket.Connected)
            {
                Log.Debug("Read [" + _debugName + "]: Tried to read on a closed socket.");
                throw new IOException("Socket is not connected.");
            }
            var buffer = new byte[16384];
            try
            {
                // Receive returns 0 when the peer has closed; that case and a socket error both
                // fall through to dispose and throw. Up to 16384 bytes are returned per call,
                // trimmed to the count received.
                int bytesRead = _socket.Receive(buffer);
                if (bytesRead > 0)
                {
                    var resultBuffer = new byte[bytesRead];
                    Array.Copy(buffer, resultBuffer, bytesRead);
                    return resultBuffer;
                }
                Log.Debug($"Read [{_debugName}]: Connection failed: octetsRead '{bytesRead}'. closing...");
            } catch (SocketException se)
            {
                Log.Debug("Read [" + _debugName + "]: Connection died. " + se.Message);
            }
            Dispose();
            throw new IOException("Connection lost.");
        }
    }
}
