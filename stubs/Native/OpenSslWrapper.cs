// Stand-in for the native OpenSSL shim library (shim_* and set_log_callback), rewritten in C# over .NET:
// TLS tunnels and sockets (TcpClient + SslStream; the given CA is the only trust root, the peer name must match
// the SNI host name or, when that is "", the host connected to), RSA key pairs, PKCS#12, X.509 info and zlib.
// Handles are GCHandles of the connection. DTLS and SPA are not available: a DTLS connect fails with
// ERR_CONNECT_SSL_ERROR, and no SPA packet is sent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;

#pragma warning disable VSTHRD002 // the shim API is synchronous

namespace Shared.Openssl
{
    public static class OpenSslWrapper
    {
        public delegate void LogCallback(string text);

        public enum ShimLogLevel
        {
            Default,
            Debug
        }

        private enum CertificateInfoType
        {
            Subject,
            Signature,
            FingerprintSha1,
            FingerprintSha256,
            FingerprintSha512
        }

        private const int ReadChunkSize = 16384;

        private static readonly object HandleLock = new object();
        private static readonly HashSet<IntPtr> LiveHandles = new HashSet<IntPtr>();
        private static LogCallback _logCallback;
        private static ShimLogLevel _logLevel = ShimLogLevel.Default;

        public static void set_log_callback(LogCallback callback, ShimLogLevel level)
        {
            _logCallback = callback;
            _logLevel = level;
        }

        public static void shim_log_device(string message)
        {
            Log.Info("DEVICE: " + message);
        }

        public static IntPtr shim_connect(string host, string ipOrHost, int port, int timeoutSec, bool tunnel, bool dtls,
            string p12, string caCert, string spaMode, string spaKeyName, string spaKey, string clientVersion, out OpenSslError error)
        {
            error = new OpenSslError { error_code = SslErrorCode.NO_ERROR };
            var peerName = string.IsNullOrEmpty(host) ? ipOrHost : host;
            ShimLog($"connect {peerName} ({ipOrHost}:{port}) tunnel={tunnel} dtls={dtls} client={clientVersion}", true);
            if (dtls)
            {
                Log.Warn($"SHIM: DTLS is not available, cannot connect to {ipOrHost}:{port}");
                error.error_code = SslErrorCode.ERR_CONNECT_SSL_ERROR;
                return IntPtr.Zero;
            }
            if (!string.IsNullOrEmpty(spaMode) && spaMode != "none")
            {
                ShimLog($"SPA mode '{spaMode}' requested: no SPA packet is sent", true);
            }

            X509Certificate2 clientCertificate = null;
            X509Certificate2Collection caCertificates = null;
            try
            {
                if (!string.IsNullOrEmpty(p12))
                {
                    clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
                }
                if (!string.IsNullOrEmpty(caCert))
                {
                    caCertificates = LoadCertificates(caCert);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                ShimLog("cannot decode the CA or client certificate: " + e.Message, false);
                error.error_code = SslErrorCode.ERR_CONNECT_DECODE_ERROR;
                return IntPtr.Zero;
            }

            var connection = new ShimConnection();
            var validationError = SslErrorCode.NO_ERROR;
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec > 0 ? timeoutSec : 30)))
                {
                    connection.Tcp.ConnectAsync(ipOrHost, port, cts.Token).AsTask().GetAwaiter().GetResult();
                    connection.Ssl = new SslStream(connection.Tcp.GetStream(), false);
                    var options = new SslClientAuthenticationOptions
                    {
                        TargetHost = peerName,
                        RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        {
                            validationError = Verify(certificate, chain, caCertificates, peerName);
                            return validationError == SslErrorCode.NO_ERROR;
                        }
                    };
                    if (clientCertificate != null)
                    {
                        options.ClientCertificates = new X509CertificateCollection { clientCertificate };
                        options.LocalCertificateSelectionCallback = (sender, targetHost, localCertificates, remoteCertificate, issuers) => clientCertificate;
                    }
                    connection.Ssl.AuthenticateAsClientAsync(options, cts.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                connection.Dispose();
                error.error_code = validationError != SslErrorCode.NO_ERROR ? validationError : ToErrorCode(e, clientCertificate != null);
                ShimLog($"connect to {peerName} ({ipOrHost}:{port}) failed with {error.error_code}: {e.Message}", false);
                return IntPtr.Zero;
            }

            ShimLog($"connected to {peerName} ({ipOrHost}:{port}) with {connection.Ssl.SslProtocol}", true);
            var handle = GCHandle.ToIntPtr(GCHandle.Alloc(connection));
            lock (HandleLock)
            {
                LiveHandles.Add(handle);
            }
            return handle;
        }

        public static void shim_disconnect(IntPtr ctx)
        {
            ShimConnection connection;
            lock (HandleLock)
            {
                if (ctx == IntPtr.Zero || !LiveHandles.Remove(ctx))
                {
                    return;
                }
                var handle = GCHandle.FromIntPtr(ctx);
                connection = (ShimConnection) handle.Target;
                handle.Free();
            }
            connection.Dispose();
        }

        public static int shim_write(IntPtr ctx, byte[] data, int len, int timeout)
        {
            return Resolve(ctx)?.Write(data, len, timeout) ?? -1;
        }

        public static int shim_read(IntPtr ctx, byte[] buffer, int len, int timeout)
        {
            return Resolve(ctx)?.Read(buffer, len, timeout) ?? -1;
        }

        public static int shim_read_packet(IntPtr ctx, byte[] buffer, int len, int timeout)
        {
            return Resolve(ctx)?.ReadPacket(buffer, len, timeout) ?? -1;
        }

        public static int shim_get_protocol_version(IntPtr ctx)
        {
            var connection = Resolve(ctx);
            if (connection == null)
            {
                return -1;
            }
            switch (connection.Ssl.SslProtocol)
            {
                case SslProtocols.Tls13:
                    return 0x0304;
                case SslProtocols.Tls12:
                    return 0x0303;
                default:
                    return 0;
            }
        }

        public static int shim_pack(byte compression, byte[] src, int srcLen, byte[] dst, int dstOffset, int dstLen)
        {
            byte[] packed;
            if (compression == 0)
            {
                packed = new byte[srcLen];
                Buffer.BlockCopy(src, 0, packed, 0, srcLen);
            }
            else if (compression == 2)
            {
                using (var output = new MemoryStream())
                {
                    using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
                    {
                        zlib.Write(src, 0, srcLen);
                    }
                    packed = output.ToArray();
                }
            }
            else
            {
                return -1;
            }
            if (packed.Length > dstLen || dstOffset + packed.Length > dst.Length)
            {
                return 0;
            }
            Buffer.BlockCopy(packed, 0, dst, dstOffset, packed.Length);
            return packed.Length;
        }

        public static int shim_unpack(byte compression, byte[] src, int srcOffset, int srcLen, byte[] dst, int dstLen)
        {
            if (compression == 0)
            {
                if (srcLen > dstLen)
                {
                    return -1;
                }
                Buffer.BlockCopy(src, srcOffset, dst, 0, srcLen);
                return srcLen;
            }
            if (compression != 2)
            {
                return -1;
            }
            try
            {
                using (var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLen), CompressionMode.Decompress))
                {
                    var total = 0;
                    int read;
                    while ((read = zlib.Read(dst, total, Math.Min(dstLen, dst.Length) - total)) > 0)
                    {
                        total += read;
                    }
                    // Output that does not fit is an error, not a truncated message.
                    return zlib.ReadByte() == -1 ? total : -1;
                }
            }
            catch (InvalidDataException e)
            {
                ShimLog("unpack failed: " + e.Message, false);
                return -1;
            }
        }

        public static string shim_rsa_keygen(int bits)
        {
            using (var rsa = RSA.Create(bits))
            {
                return rsa.ExportPkcs8PrivateKeyPem() + "," + rsa.ExportSubjectPublicKeyInfoPem();
            }
        }

        public static string shim_pkcs12_create(string signedCertificate, string privateKey)
        {
            try
            {
                using (var certificate = LoadCertificates(signedCertificate)[0])
                using (var rsa = RSA.Create())
                {
                    rsa.ImportFromPem(privateKey);
                    using (var withKey = certificate.CopyWithPrivateKey(rsa))
                    {
                        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                ShimLog("cannot create PKCS#12: " + e.Message, false);
                return null;
            }
        }

        public static string shim_get_certificate_info(string certificate, int infoType)
        {
            try
            {
                using (var cert = LoadCertificates(certificate)[0])
                {
                    switch ((CertificateInfoType) infoType)
                    {
                        case CertificateInfoType.Subject:
                            return cert.Subject;
                        case CertificateInfoType.Signature:
                            return cert.SignatureAlgorithm.FriendlyName ?? cert.SignatureAlgorithm.Value;
                        case CertificateInfoType.FingerprintSha1:
                            return cert.GetCertHashString(HashAlgorithmName.SHA1);
                        case CertificateInfoType.FingerprintSha256:
                            return cert.GetCertHashString(HashAlgorithmName.SHA256);
                        case CertificateInfoType.FingerprintSha512:
                            return cert.GetCertHashString(HashAlgorithmName.SHA512);
                        default:
                            return null;
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                ShimLog("cannot read certificate: " + e.Message, false);
                return null;
            }
        }

        private static void ShimLog(string text, bool debug)
        {
            var callback = _logCallback;
            if (callback == null)
            {
                Log.Debug($"SHIM: '{text}'");
            }
            else if (!debug || _logLevel == ShimLogLevel.Debug)
            {
                callback(text);
            }
        }

        /// <summary>
        /// Certificates given as base64 DER or as PEM (one or more).
        /// </summary>
        private static X509Certificate2Collection LoadCertificates(string certificate)
        {
            var certificates = new X509Certificate2Collection();
            if (certificate.Contains("-----BEGIN"))
            {
                certificates.ImportFromPem(certificate);
            }
            else
            {
                certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Trim())));
            }
            if (certificates.Count == 0)
            {
                throw new FormatException("no certificate found");
            }
            return certificates;
        }

        private static SslErrorCode Verify(X509Certificate certificate, X509Chain chain, X509Certificate2Collection caCertificates, string peerName)
        {
            if (caCertificates == null)
            {
                return SslErrorCode.NO_ERROR;
            }
            if (certificate == null)
            {
                return SslErrorCode.ERR_CONNECT_CA_CERT_ERROR;
            }
            var leaf = certificate as X509Certificate2 ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            using (var ownChain = new X509Chain())
            {
                ownChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                ownChain.ChainPolicy.CustomTrustStore.AddRange(caCertificates);
                ownChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                if (chain != null)
                {
                    ownChain.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
                    foreach (var element in chain.ChainElements)
                    {
                        ownChain.ChainPolicy.ExtraStore.Add(element.Certificate);
                    }
                }
                if (!ownChain.Build(leaf))
                {
                    return SslErrorCode.ERR_CONNECT_CA_CERT_ERROR;
                }
            }
            return leaf.MatchesHostname(peerName) ? SslErrorCode.NO_ERROR : SslErrorCode.ERR_CONNECT_NAME_ERROR;
        }

        private static SslErrorCode ToErrorCode(Exception e, bool withClientCertificate)
        {
            if (e is OperationCanceledException || e is TimeoutException)
            {
                return SslErrorCode.ERR_CONNECT_TIMEOUT_ERROR;
            }
            if (e is SocketException)
            {
                return SslErrorCode.ERR_CONNECT_GENERIC_ERROR;
            }
            // A server that refuses the client certificate answers the handshake with a certificate alert.
            for (var inner = e; inner != null; inner = inner.InnerException)
            {
                var message = inner.Message.ToLowerInvariant();
                if (withClientCertificate && message.Contains("alert") && message.Contains("certificate"))
                {
                    return SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR;
                }
            }
            return SslErrorCode.ERR_CONNECT_SSL_ERROR;
        }

        private static ShimConnection Resolve(IntPtr ctx)
        {
            lock (HandleLock)
            {
                return ctx != IntPtr.Zero && LiveHandles.Contains(ctx) ? GCHandle.FromIntPtr(ctx).Target as ShimConnection : null;
            }
        }

        private class ShimConnection : IDisposable
        {
            public readonly TcpClient Tcp = new TcpClient();
            public SslStream Ssl;

            private readonly object _readLock = new object();
            private readonly object _writeLock = new object();
            private readonly byte[] _chunk = new byte[ReadChunkSize];
            private byte[] _received = new byte[4 * ReadChunkSize];
            private int _receivedCount;
            private Task<int> _pendingRead;

            public int Write(byte[] data, int len, int timeoutSec)
            {
                lock (_writeLock)
                {
                    try
                    {
                        Ssl.WriteTimeout = timeoutSec > 0 ? timeoutSec * 1000 : Timeout.Infinite;
                        Ssl.Write(data, 0, len);
                        Ssl.Flush();
                        return len;
                    }
                    catch (Exception)
                    {
                        return -1;
                    }
                }
            }

            public int Read(byte[] buffer, int len, int timeoutSec)
            {
                lock (_readLock)
                {
                    if (_receivedCount == 0)
                    {
                        var filled = Fill(timeoutSec > 0 ? timeoutSec * 1000 : Timeout.Infinite);
                        if (filled <= 0)
                        {
                            return filled;
                        }
                    }
                    var count = Math.Min(len, _receivedCount);
                    Take(buffer, count);
                    return count;
                }
            }

            /// <summary>
            /// One tunnel unit (control packet, IPv4 or IPv6 packet) per call, framed by its first byte;
            /// -2 when none is complete within the timeout (the bytes read so far are kept), -1 when the tunnel is dead.
            /// </summary>
            public int ReadPacket(byte[] buffer, int len, int timeoutSec)
            {
                lock (_readLock)
                {
                    var timer = Stopwatch.StartNew();
                    var timeoutMs = timeoutSec > 0 ? timeoutSec * 1000 : Timeout.Infinite;
                    while (true)
                    {
                        var frameLength = FrameLength();
                        if (frameLength < 0 || frameLength > len)
                        {
                            return -1;
                        }
                        if (frameLength > 0 && _receivedCount >= frameLength)
                        {
                            Take(buffer, frameLength);
                            return frameLength;
                        }
                        var remaining = timeoutMs == Timeout.Infinite ? Timeout.Infinite : timeoutMs - (int) timer.ElapsedMilliseconds;
                        if (timeoutMs != Timeout.Infinite && remaining <= 0)
                        {
                            return -2;
                        }
                        var filled = Fill(remaining);
                        if (filled == -2)
                        {
                            return -2;
                        }
                        if (filled <= 0)
                        {
                            return -1;
                        }
                    }
                }
            }

            /// <summary>
            /// Length of the unit at the head of the received bytes: 0 = header not complete yet, -1 = not a tunnel unit.
            /// </summary>
            private int FrameLength()
            {
                if (_receivedCount < 1)
                {
                    return 0;
                }
                var type = _received[0];
                if (type == 0xFA || type >> 4 == 4)
                {
                    if (_receivedCount < 4)
                    {
                        return 0;
                    }
                    var length = (_received[2] << 8) | _received[3];
                    return type == 0xFA ? 4 + length : length >= 20 ? length : -1;
                }
                if (type >> 4 == 6)
                {
                    return _receivedCount < 6 ? 0 : 40 + ((_received[4] << 8) | _received[5]);
                }
                return -1;
            }

            /// <summary>
            /// Waits up to timeoutMs for more bytes: &gt;0 bytes added, -2 timeout (the read stays pending), 0 closed, -1 error.
            /// </summary>
            private int Fill(int timeoutMs)
            {
                try
                {
                    _pendingRead ??= Ssl.ReadAsync(_chunk, 0, _chunk.Length);
                    if (!_pendingRead.Wait(timeoutMs))
                    {
                        return -2;
                    }
                    var read = _pendingRead.Result;
                    _pendingRead = null;
                    if (read <= 0)
                    {
                        return 0;
                    }
                    if (_receivedCount + read > _received.Length)
                    {
                        Array.Resize(ref _received, Math.Max(2 * _received.Length, _receivedCount + read));
                    }
                    Buffer.BlockCopy(_chunk, 0, _received, _receivedCount, read);
                    _receivedCount += read;
                    return read;
                }
                catch (Exception)
                {
                    _pendingRead = null;
                    return -1;
                }
            }

            private void Take(byte[] buffer, int count)
            {
                Buffer.BlockCopy(_received, 0, buffer, 0, count);
                _receivedCount -= count;
                Buffer.BlockCopy(_received, count, _received, 0, _receivedCount);
            }

            public void Dispose()
            {
                Ssl?.Dispose();
                Tcp.Dispose();
            }
        }
    }
}
