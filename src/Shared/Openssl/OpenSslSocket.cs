/*
 * Provides ICommunication over a TLS connection opened through native shim calls and identified by
 * an opaque handle. Connect resolves the target, works out the host and the optional proxy
 * argument, picks an SPA mode and stores the handle. It turns a zero handle into an exception
 * chosen by the error code. Send and Read require a live handle, dump the traffic when dumping is
 * enabled, and on a short write or an empty or failed read dispose the handle and throw. Dispose
 * is locked and does nothing once the handle is zero.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Url;

namespace Shared.Openssl
{
    /// <summary>
    /// Filled by the native connect call; error_text maps the code to a fixed description and shows
    /// unlisted values by their number.
    /// </summary>
    public struct OpenSslError
    {
        public SslErrorCode error_code { get; set; }
        public string error_text
        {
            get { return GetErrorDescription(); }
        }

        private string GetErrorDescription()
        {
            switch (error_code)
            {
                case SslErrorCode.NO_ERROR:
                    return "No error";
                case SslErrorCode.ERR_CONNECT_GENERIC_ERROR:
                    return "Generic error";
                case SslErrorCode.ERR_CONNECT_DECODE_ERROR:
                    return "Failed to decode CA/client certificate";
                case SslErrorCode.ERR_CONNECT_SSL_ERROR:
                    return "Generic TLS error";
                case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
                    return "Failed to verify client certificate";
                case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
                    return "Failed to verify CA certificate";
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return "Certificate hostname/IP mismatch";
                case SslErrorCode.ERR_CONNECT_TIMEOUT_ERROR:
                    return "Timeout";
                case SslErrorCode.ERR_CONNECT_SPA_ERROR:
                    return "Generic error";
                default:
                    return $"Unknown error ({error_code})";
            }
        }
    }

    public class OpenSslSocket : ICommunication
    {
        private readonly Uri _url;
        private readonly string _validationCertificate;
        private readonly SpaConfig _spa;
        private readonly int _timeout;
        /// <summary>
        /// Non-zero only while connected; Connect, Send, Read and Dispose all test it against
        /// IntPtr.Zero.
        /// </summary>
        private IntPtr _czHandle;
        private readonly string _debugName;
        private readonly object _disposeLock = new object();

        public OpenSslSocket(Uri url, string validationCertificate, SpaConfig spa, int? timeout = null, string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            // Without an explicit timeout, 10 is passed to the native calls.
            _timeout = timeout ?? 10;
        }

        public void Connect(string ipAddress = null)
        {
            // A socket connects once, but it can connect again after Dispose because Dispose
            // zeroes the handle.
            if (_czHandle != IntPtr.Zero)
            {
                Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }
            var proxy = "";
            var hostname = _url.Host;
            // A caller-supplied address skips the lookup; a lookup with no host result ends in
            // DnsNotResolvedException.
            var host = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            if (host == null) throw new DnsNotResolvedException("Failed to resolve hostname.");
            // Uri.Host writes IPv6 literals in brackets, so bracketing here lets the comparison
            // below match them; the brackets are stripped again before the native call.
            if(host.Contains(":"))
            {
                host = $"[{host}]";
            }
            if (host != _url.Host)
            {
                if (!_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out _))
                {
                    proxy = _url.Host;
                }
                hostname = host;
            }
            // open ssl does not like '[' and ']' in hostnames present
            hostname = hostname.Replace("[", "").Replace("]", "");
            Log.Info("Trying to connect '" + proxy + "/" + hostname + "' with SPA key name '" + _spa?.Name + "'.");
            OpenSslError error;
            // With no SPA configuration the mode is none; otherwise it is udp-tcp with the
            // configured name and key.
            var spa = _spa == null ? "none" : "udp-tcp";
            _czHandle = OpenSslWrapper.shim_connect(proxy,
                hostname,
                _url.Port,
                _timeout,
                false,
                false,
                null,
                _validationCertificate,
                spa,
                _spa?.Name,
                _spa?.Key,
                null,
                out error);
            HandleException(_czHandle, error);
        }

        private void HandleException(IntPtr handle, OpenSslError error)
        {
            // A zero handle is the failure signal, and the error code picks the exception through
            // SslErrorCodeExtension.
            if (handle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Connect: Connection failed");
                throw error.error_code.ToException();
            }
            Log.Debug(DebugInformation() + " : Connect: Connected " + _debugName);
        }

        public void Send(byte[] data)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Send: Tried to send on a closed socket");
                throw new OpenSslConnectException("Socket is not connected.");
            }
            if (Log.IsDumpEnabled)
            {
                var str = BufferAsString(data);
                Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{str}'");
            }
            var octetsWritten = OpenSslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
            // A short write counts as a lost connection, and the handle is released first so that
            // later calls fail fast as not connected.
            if (octetsWritten != data.Length)
            {
                Dispose();
                Log.Debug($"{DebugInformation()} : Send: error octetswritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
                throw new OpenSslConnectException("Connection lost.");
            }
        }

        private static bool IsPrintableString(string str)
        {
            return !str.Any(c => char.IsControl(c) && c != '\n' && c != '\r');
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and keeps the text, unless it holds control characters other
        /// than CR and LF; in that case the raw bytes are logged as Base64.
        /// </summary>
        private static string BufferAsString(byte[] receivedBuffer)
        {
            var str = System.Text.Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
            // reading certificates, something binary. print as base64
            if (IsPrintableString(str)) return str;
            return Convert.ToBase64String(receivedBuffer);
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == IntPtr.Zero)
            {
                Log.Debug(DebugInformation() + " : Read: Tried to read on a closed socket.");
                throw new OpenSslConnectException("Socket is not connected.");
            }
            // Reads up to 16384 bytes per call and waits the base timeout plus extraTimeout. The
            // result is trimmed to the bytes actually read, so 512 bytes read gives a 512-byte
            // array.
            var buffer = new byte[16384];
            var octetsRead = OpenSslWrapper.shim_read(_czHandle, buffer, buffer.Length, _timeout + extraTimeout);
            if (octetsRead > 0)
            {
                var resultBuffer = new byte[octetsRead];
                Array.Copy(buffer, resultBuffer, octetsRead);
                if (Log.IsDumpEnabled)
                {
                    var str = BufferAsString(resultBuffer);
                    Log.Dump($"{DebugInformation()} : Read: octetCount {octetsRead}, data: '{str}'");
                }
                return resultBuffer;
            }
            // A count of zero or less means the peer closed or the read failed, and the handle is
            // released before the throw.
            Dispose();
            Log.Debug($"{DebugInformation()} : Read: Connection failed: octetsRead '{octetsRead}'. closing...");
            throw new OpenSslConnectException("Connection lost.");
        }

        private string DebugInformation()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            return $"{_debugName} {PrintAddress()} H{_czHandle} [[{threadId}]]";
        }

        public void Dispose()
        {
            // The lock and the zero check make Dispose run the native disconnect at most once per
            // handle, even when Send or Read dispose at the same time.
            lock (_disposeLock)
            {
                if (_czHandle == IntPtr.Zero) return;
                Log.Debug(DebugInformation() + " : Dispose " + _debugName);
                OpenSslWrapper.shim_disconnect(_czHandle);
                _czHandle = IntPtr.Zero;
            }
        }

        private string PrintAddress()
        {
            var str = "";
            if (_url != null)
            {
                str += " (" + _url.Host + ":" + _url.Port + ")";
            }
            return str;
        }
    }
}
