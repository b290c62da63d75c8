// Stands in for the controller's certificate authority: a CA kept in the state folder (so the fingerprint in the profile
// URLs survives restarts) that issues the TLS server certificates of the stand-ins, the users' sign-in certificates
// and the VPN client certificates the client asks for.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Hosts
{
    public sealed class CertificateAuthority
    {
        private const string CaFileName = "ca.p12";
        private static readonly Oid ServerAuth = new Oid("1.3.6.1.5.5.7.3.1");
        private static readonly Oid ClientAuth = new Oid("1.3.6.1.5.5.7.3.2");

        private CertificateAuthority(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        /// <summary>The CA certificate with its private key.</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>Upper-case hex SHA-256 of the CA DER, no separators: the caFingerprint of a profile URL.</summary>
        public string Fingerprint => Certificate.GetCertHashString(HashAlgorithmName.SHA256);

        public string DerBase64 => Convert.ToBase64String(Certificate.RawData);

        public static CertificateAuthority LoadOrCreate(string stateDir)
        {
            Directory.CreateDirectory(stateDir);
            var path = Path.Combine(stateDir, CaFileName);
            if (!File.Exists(path))
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest("CN=EvsaTix SDP Stand-in CA", key, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                File.WriteAllBytes(path, created.Export(X509ContentType.Pkcs12));
                File.WriteAllText(Path.Combine(stateDir, "ca.pem"), created.ExportCertificatePem());
            }
            return new CertificateAuthority(
                X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable));
        }

        /// <summary>A TLS server certificate for 127.0.0.1 (IP SAN) with its private key.</summary>
        public X509Certificate2 IssueServerCertificate(string commonName = "127.0.0.1")
        {
            using var key = RSA.Create(2048);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            using var certificate = Sign(new X500DistinguishedName("CN=" + commonName),
                new PublicKey(key), ServerAuth, 365, names.Build());
            return Reload(certificate.CopyWithPrivateKey(key));
        }

        /// <summary>A client certificate (sign-in or VPN) for a public key, subject as given.</summary>
        public X509Certificate2 IssueClientCertificate(string subject, PublicKey publicKey)
        {
            return Sign(new X500DistinguishedName(subject), publicKey, ClientAuth, 365, null);
        }

        /// <summary>Writes a sign-in certificate with a new RSA key as PKCS#12 (password-less when password is empty).</summary>
        public void WriteUserCertificate(string path, string username, string password)
        {
            using var key = RSA.Create(2048);
            using var certificate = IssueClientCertificate("CN=" + username, new PublicKey(key));
            using var withKey = certificate.CopyWithPrivateKey(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, withKey.Export(X509ContentType.Pkcs12, string.IsNullOrEmpty(password) ? null : password));
        }

        /// <summary>True when the certificate chains to this CA and is valid now.</summary>
        public bool Issued(X509Certificate2 certificate)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Certificate);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(certificate);
        }

        private X509Certificate2 Sign(X500DistinguishedName subject, PublicKey publicKey, Oid usage, int days,
            X509Extension alternativeNames)
        {
            var request = new CertificateRequest(subject, publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { usage }, false));
            request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
            if (alternativeNames != null)
            {
                request.CertificateExtensions.Add(alternativeNames);
            }
            var serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            var notAfter = DateTimeOffset.UtcNow.AddDays(days);
            return request.Create(Certificate, DateTimeOffset.UtcNow.AddMinutes(-5),
                notAfter < Certificate.NotAfter ? notAfter : Certificate.NotAfter, serial);
        }

        private static X509Certificate2 Reload(X509Certificate2 certificate)
        {
            using (certificate)
            {
                return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
            }
        }
    }
}
