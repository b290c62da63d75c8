/*
 * Checks the OpenSslProvider round trip from a generated key pair to a packed certificate. A test
 * CA signs the key pair's PEM public key, as a controller would. CreateCertificate then packs the
 * key pair with the signed certificate into a base64 PKCS#12. .NET must load that package with a
 * private key, and the provider's SHA-256 fingerprint must equal .NET's own hash.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider;
using Xunit;

namespace Security.Tests.Native
{
    public class CertificateProviderTests
    {
        [Fact]
        public void KeyPairSignedAndPackedGivesTheFingerprintDotNetComputes()
        {
            var provider = new OpenSslProvider();
            var keyPair = provider.GenerateKeyPair();

            // the controller signs the public key with its CA
            using var ca = OpenSslSocketTests.CreateCa("Controller CA");
            using var publicKey = RSA.Create();
            publicKey.ImportFromPem(keyPair.PublicKey);
            var request = new CertificateRequest("CN=user", publicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1), new byte[] { 1, 2, 3 });

            var p12 = provider.CreateCertificate(keyPair, signed.ExportCertificatePem());

            // The PKCS#12 is loaded with a null password.
            using var packed = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
            Assert.True(packed.HasPrivateKey);
            Assert.Equal(signed.GetCertHashString(HashAlgorithmName.SHA256),
                OpenSslProvider.GetCertificateFingerprintSha256(Convert.ToBase64String(packed.RawData)));
        }
    }
}
