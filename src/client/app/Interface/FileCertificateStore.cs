using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Authentication certificates imported from PKCS#12 files, kept as '&lt;thumbprint&gt;.p12' (no password, mode 600)
    /// in the 'certificates' folder of the data folder; signs with their RSA keys.
    /// </summary>
    public class FileCertificateStore : ISignableSecureCertificate
    {
        private readonly string _folder;

        public FileCertificateStore(string dataFolder)
        {
            _folder = Path.Combine(dataFolder, "certificates");
        }

        /// <summary>
        /// Imports the certificate and RSA key of a PKCS#12 file.
        /// </summary>
        /// <returns>the subject distinguished name of the certificate</returns>
        public string Import(string pkcs12Path, string password)
        {
            using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(pkcs12Path, password, X509KeyStorageFlags.Exportable))
            using (var key = certificate.GetRSAPrivateKey())
            {
                if (key == null)
                {
                    throw new CryptographicException($"'{pkcs12Path}' holds no certificate with an RSA private key.");
                }

                Directory.CreateDirectory(_folder);
                DataFile.Write(CertificatePath(certificate.Thumbprint), certificate.Export(X509ContentType.Pkcs12), true);
                Log.Info($"Authentication certificate '{certificate.Subject}' imported.");
                return certificate.Subject;
            }
        }

        public List<SecureCertificate> FetchCertificates()
        {
            if (!Directory.Exists(_folder))
            {
                return new List<SecureCertificate>();
            }

            return Directory.GetFiles(_folder, "*.p12").OrderBy(path => path).Select(path =>
            {
                using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null))
                {
                    return new SecureCertificate(this)
                    {
                        Name = certificate.Subject,
                        Id = certificate.Thumbprint,
                        Issuer = certificate.GetNameInfo(X509NameType.SimpleName, true),
                        SubjectAlternativeName = certificate.Extensions["2.5.29.17"]?.Format(false)
                    };
                }
            }).ToList();
        }

        public byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin)
        {
            requiresPin = false;
            using (var stored = Load(certificate))
            using (var key = stored.GetRSAPrivateKey())
            {
                return key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        public byte[] FetchSecureCertificateDer(SecureCertificate certificate)
        {
            using (var stored = Load(certificate))
            {
                return stored.RawData;
            }
        }

        public void Wipe()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private X509Certificate2 Load(SecureCertificate certificate)
        {
            var path = CertificatePath(certificate.Id);
            if (!File.Exists(path))
            {
                throw new CryptographicException($"Certificate '{certificate}' is not in the store.");
            }

            return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }

        private string CertificatePath(string thumbprint)
        {
            return Path.Combine(_folder, thumbprint + ".p12");
        }
    }
}
