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
    /// Authentication certificates: the PKCS#12 files without a password in the 'certificates' folder of the data folder
    /// (imported ones are kept there as '&lt;thumbprint&gt;.p12', mode 600); signs with their RSA keys.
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
            // Exportable, so that Export below can include the private key in the stored file.
            using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(pkcs12Path, password, X509KeyStorageFlags.Exportable))
            using (var key = certificate.GetRSAPrivateKey())
            {
                // Only RSA keys are used for signing, so any other key is refused before anything
                // is written.
                if (key == null)
                {
                    throw new CryptographicException($"'{pkcs12Path}' holds no certificate with an RSA private key.");
                }

                Directory.CreateDirectory(_folder);
                // Named by thumbprint, so importing the same certificate again overwrites its file
                // instead of adding a copy. Exported without a password, as Readable opens files
                // with none.
                DataFile.Write(CertificatePath(certificate.Thumbprint), certificate.Export(X509ContentType.Pkcs12), true);
                Log.Info($"Authentication certificate '{certificate.Subject}' imported.");
                return certificate.Subject;
            }
        }

        public List<SecureCertificate> FetchCertificates()
        {
            // Each loaded certificate is disposed once its fields are copied; the result holds
            // only strings.
            return Readable().Select(certificate =>
            {
                using (certificate)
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
            // Keys come from files, so a PIN is never asked for.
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
                // Removes the whole folder, files of any name included.
                Directory.Delete(_folder, true);
            }
        }

        private X509Certificate2 Load(SecureCertificate certificate)
        {
            X509Certificate2 found = null;
            // Every readable file is opened; all but the first with a matching thumbprint are
            // disposed here, and the caller disposes the one returned.
            foreach (var stored in Readable())
            {
                if (found == null && stored.Thumbprint == certificate.Id)
                {
                    found = stored;
                }
                else
                {
                    stored.Dispose();
                }
            }

            return found ?? throw new CryptographicException($"Certificate '{certificate}' is not in the store.");
        }

        /// <summary>
        /// The certificates of the folder's .p12 files that open without a password; the others are left out.
        /// </summary>
        private IEnumerable<X509Certificate2> Readable()
        {
            if (!Directory.Exists(_folder))
            {
                yield break;
            }

            // Sorted so the listing and the first match in Load do not depend on the file system's
            // order.
            foreach (var path in Directory.GetFiles(_folder, "*.p12").OrderBy(path => path))
            {
                X509Certificate2 certificate;
                try
                {
                    certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
                }
                catch (CryptographicException e)
                {
                    // Only unreadable or password-protected files are skipped; other errors, such
                    // as IO failures, end the enumeration.
                    Log.Warn($"Authentication certificate file '{path}' left out: {e.Message}");
                    continue;
                }

                yield return certificate;
            }
        }

        private string CertificatePath(string thumbprint)
        {
            return Path.Combine(_folder, thumbprint + ".p12");
        }
    }
}
