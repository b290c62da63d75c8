// Stand-in for the native FIDO2 shim (libfido2 talking to a USB security key). The "key" is an ECDSA P-256 key pair:
// kept in SECURITY_FIDO2_DIR/fido2-key.pem (PKCS#8 PEM, created there at first use) when that environment variable
// names a folder, otherwise created at first use and kept for the life of the process. Its PIN is the value of the
// environment variable SECURITY_FIDO2_PIN; when that is set, a request without "pin" answers FIDO_ERR_PIN_REQUIRED and
// a request with another "pin" FIDO_ERR_PIN_INVALID (result null). Without it, no PIN is asked for.
//
// Request (the controller's challenge JSON, with "pin" added by the client when the user typed one):
//   {"challenge":"<string>", ...other members ignored..., "pin"?:"<PIN>"}
// Result (compact JSON, the OTP the client sends to the controller):
//   register:     {"type":"register","challenge":"<the request's challenge>","credentialId":"<id>",
//                  "publicKey":"<base64 DER SubjectPublicKeyInfo of the P-256 key>","signature":"<sig>"}
//   authenticate: {"type":"authenticate","challenge":"<the request's challenge>","credentialId":"<id>","signature":"<sig>"}
//   <id>  = lower-case hex SHA-256 of the SubjectPublicKeyInfo DER (the same key always gives the same id);
//   <sig> = base64 ECDSA P-256 / SHA-256 signature over the UTF-8 bytes of the challenge string, IEEE P1363 format
//           (r|s, 64 bytes): .NET ECDsa.VerifyData(Encoding.UTF8.GetBytes(challenge), sig, HashAlgorithmName.SHA256).
// A controller verifies a registration with the publicKey it carries and keeps it (with credentialId); it verifies an
// authentication with the public key it registered. A request that is not JSON or lacks "challenge" throws.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.FIDO2
{
    public static class FIDO2Wrapper
    {
        private const string PinVariable = "SECURITY_FIDO2_PIN";
        private const string KeyFolderVariable = "SECURITY_FIDO2_DIR";

        private static readonly object KeyLock = new object();
        private static ECDsa _key;
        private static string _keyFolder;

        public static string shim_fido2_register(string request, out FIDO2Error error)
        {
            return Answer(request, true, out error);
        }

        public static string shim_fido2_authenticate(string request, out FIDO2Error error)
        {
            return Answer(request, false, out error);
        }

        private static string Answer(string request, bool register, out FIDO2Error error)
        {
            var json = JObject.Parse(request);
            var challenge = (string) json["challenge"] ?? throw new FormatException("The FIDO2 request has no challenge.");
            var pin = Environment.GetEnvironmentVariable(PinVariable);
            var givenPin = (string) json["pin"];
            error = new FIDO2Error { error_code = FIDO2ErrorCode.NO_ERROR };
            if (!string.IsNullOrEmpty(pin) && string.IsNullOrEmpty(givenPin))
            {
                error.error_code = FIDO2ErrorCode.FIDO_ERR_PIN_REQUIRED;
                return null;
            }
            if (!string.IsNullOrEmpty(pin) && givenPin != pin)
            {
                error.error_code = FIDO2ErrorCode.FIDO_ERR_PIN_INVALID;
                return null;
            }

            var key = Key();
            var publicKey = key.ExportSubjectPublicKeyInfo();
            var result = new JObject
            {
                { "type", register ? "register" : "authenticate" },
                { "challenge", challenge },
                { "credentialId", Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant() }
            };
            if (register)
            {
                result.Add("publicKey", Convert.ToBase64String(publicKey));
            }
            result.Add("signature", Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256)));
            return result.ToString(Formatting.None);
        }

        private static ECDsa Key()
        {
            lock (KeyLock)
            {
                var folder = Environment.GetEnvironmentVariable(KeyFolderVariable) ?? "";
                if (_key != null && _keyFolder == folder)
                {
                    return _key;
                }
                _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                _keyFolder = folder;
                var file = Path.Combine(folder, "fido2-key.pem");
                if (folder != "" && File.Exists(file))
                {
                    _key.ImportFromPem(File.ReadAllText(file));
                }
                else if (folder != "")
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(file, _key.ExportPkcs8PrivateKeyPem());
                }
                return _key;
            }
        }
    }
}
