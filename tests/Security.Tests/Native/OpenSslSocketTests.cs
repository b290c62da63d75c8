/*
 * Tests OpenSslSocket and SocketCommunication against local servers. CreateCa builds a self-signed
 * CA, which CertificateProviderTests also uses. CreateServerCertificate issues a loopback
 * certificate from that CA, and StartServer serves it over TLS. The tests cover a matching-CA
 * round trip, rejection of a foreign CA or a wrong host name, and connect failures on an
 * unanswered or refused port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Shared.Openssl;
using Shared.Openssl.Exceptions;
using Xunit;

namespace Security.Tests.Native
{
    public class OpenSslSocketTests
    {
        internal static X509Certificate2 CreateCa(string name)
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The critical basic-constraints and key-usage extensions mark the certificate as
                // a CA allowed to sign certificates, so chains it issues can validate.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                // Validity starts a day back, so small clock differences cannot make the CA not
                // yet valid.
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            }
        }

        private static X509Certificate2 CreateServerCertificate(X509Certificate2 ca)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            var serial = new byte[8];
            // A random 8-byte serial gives each issued certificate its own serial number.
            RandomNumberGenerator.Fill(serial);
            using (var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1), serial))
            {
                // request.Create returns a certificate without a private key; SslStream needs one
                // attached to act as the server.
                return certificate.CopyWithPrivateKey(key);
            }
        }

        /// <summary>
        /// A TLS listener on a free loopback port that answers each line with "pong:" and the line.
        /// </summary>
        private static int StartServer(X509Certificate2 serverCertificate)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop is never stopped, so each listener lives until the test process
            // ends.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Each client runs on its own task, so a stalled or rejected handshake does
                    // not hold up the next accept.
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            try
                            {
                                await ssl.AuthenticateAsServerAsync(serverCertificate);
                                var buffer = new byte[1024];
                                // The reply is "pong:" plus whatever this single read returned, n
                                // bytes; a request split across reads would be answered only in
                                // part.
                                var n = await ssl.ReadAsync(buffer, 0, buffer.Length);
                                await ssl.WriteAsync(Encoding.UTF8.GetBytes("pong:" + Encoding.UTF8.GetString(buffer, 0, n)));
                            }
                            catch (Exception)
                            {
                                // the client rejected the server
                            }
                        }
                    });
                }
            });
            return ((IPEndPoint) listener.LocalEndpoint).Port;
        }

        [Fact]
        public void MatchingCaConnectsAndRoundTrips()
        {
            var ca = CreateCa("Test CA");
            var port = StartServer(CreateServerCertificate(ca));
            // The CA is passed as base64 DER here; the next test passes it as PEM.
            using (var socket = new OpenSslSocket(new Uri($"https://127.0.0.1:{port}/"), Convert.ToBase64String(ca.RawData), null))
            {
                socket.Connect();
                socket.Send(Encoding.UTF8.GetBytes("ping"));
                Assert.Equal("pong:ping", Encoding.UTF8.GetString(socket.Read()));
            }
        }

        [Fact]
        public void WrongCaOrNameIsRejected()
        {
            var ca = CreateCa("Test CA");
            var port = StartServer(CreateServerCertificate(ca));
            var otherCa = Convert.ToBase64String(CreateCa("Other CA").RawData);

            var wrongCa = new OpenSslSocket(new Uri($"https://127.0.0.1:{port}/"), otherCa, null);
            // A chain to a different CA fails in Connect with CertificateInvalidException.
            Assert.Throws<CertificateInvalidException>(() => wrongCa.Connect());

            var otherName = new OpenSslSocket(new Uri($"https://gateway.example:{port}/"), ca.ExportCertificatePem(), null);
            Assert.Throws<CertificateHostnameNotMatchedException>(() => otherName.Connect("127.0.0.1"));
        }

        [Fact]
        public void SocketCommunicationConnectFailsOnARefusedOrUnansweredPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // A backlog of 0 lets the single client below fill the listener's queue.
            listener.Start(0);
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            using var queued = new TcpClient("127.0.0.1", port);

            // the listener's queue is full and never taken from, so the next connect is not answered within 1 s
            var unanswered = Task.Run(() => new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 1, "test").Connect());
            // The connect must end on its own well inside 10 s; otherwise the delay task wins
            // WhenAny and the assertion fails.
            Assert.True(Task.WhenAny(unanswered, Task.Delay(TimeSpan.FromSeconds(10))).Result == unanswered, "Connect outlasted its timeout.");
            // The faulted task wraps the failure, so the IOException is its inner exception.
            Assert.IsType<IOException>(unanswered.Exception?.InnerException);

            // Once the listener is stopped, the port refuses connections, and that is also
            // reported as an IOException.
            listener.Stop();
            Assert.Throws<IOException>(() => new SocketCommunication(new Uri($"http://127.0.0.1:{port}"), 10, "test").Connect());
        }
    }
}
