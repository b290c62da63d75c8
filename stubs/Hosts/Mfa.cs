// Stands in for the controller's MFA back ends: TOTP (RFC 6238) secrets it issues, RADIUS challenges whose codes it
// prints to its console, push requests answered on its console, FIDO2 keys registered per user, and the on-boarding
// cookies of devices that completed MFA on-boarding. Enrolments and cookies are kept in the state folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Hosts
{
    /// <summary>RFC 6238 time-based one-time passwords: SHA-1, 6 digits, 30 s steps, base32 secrets.</summary>
    public static class Totp
    {
        private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Code(string secret, DateTime utcTime)
        {
            var counter = BitConverter.GetBytes(new DateTimeOffset(utcTime, TimeSpan.Zero).ToUnixTimeSeconds() / 30);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }
            var hash = HMACSHA1.HashData(Decode(secret), counter);
            var offset = hash[^1] & 0x0F;
            var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (value % 1000000).ToString("D6");
        }

        internal static bool Verify(string secret, string code)
        {
            var now = DateTime.UtcNow;
            return code != null && new[] { -1, 0, 1 }.Any(step => Code(secret, now.AddSeconds(30 * step)) == code.Trim());
        }

        internal static string NewSecret()
        {
            var bytes = RandomNumberGenerator.GetBytes(20);
            var text = new StringBuilder();
            for (var bit = 0; bit < bytes.Length * 8; bit += 5)
            {
                var index = 0;
                for (var i = 0; i < 5; i++)
                {
                    var at = bit + i;
                    index = (index << 1) | (at < bytes.Length * 8 ? (bytes[at / 8] >> (7 - at % 8)) & 1 : 0);
                }
                text.Append(Base32[index]);
            }
            return text.ToString();
        }

        private static byte[] Decode(string secret)
        {
            var bits = new List<bool>();
            foreach (var c in secret.ToUpperInvariant().TrimEnd('='))
            {
                var index = Base32.IndexOf(c);
                if (index < 0)
                {
                    throw new FormatException("Not a base32 secret.");
                }
                for (var i = 4; i >= 0; i--)
                {
                    bits.Add(((index >> i) & 1) == 1);
                }
            }
            var bytes = new byte[bits.Count / 8];
            for (var i = 0; i < bytes.Length * 8; i++)
            {
                bytes[i / 8] |= (byte)((bits[i] ? 1 : 0) << (7 - i % 8));
            }
            return bytes;
        }
    }

    internal sealed class Mfa
    {
        private readonly object _lock = new object();
        private readonly string _file;
        private readonly int _pushTimeoutSeconds;
        private readonly Enrolments _enrolments;
        private readonly Dictionary<string, string> _pendingSecrets = new Dictionary<string, string>();
        private readonly Dictionary<string, string[]> _radius = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Push> _pushes = new Dictionary<string, Push>();
        private readonly Dictionary<string, string> _challenges = new Dictionary<string, string>();

        public Mfa(string stateDir, int pushTimeoutSeconds)
        {
            _file = Path.Combine(stateDir, "enrolments.json");
            _pushTimeoutSeconds = pushTimeoutSeconds;
            _enrolments = File.Exists(_file) ? Serializer.ToObject<Enrolments>(File.ReadAllText(_file)) : new Enrolments();
        }

        /// <summary>The seed for the next code of the user's MFA kind.</summary>
        public OtpInitializationResponseContract Initialize(UserEntry user)
        {
            var key = Key(user);
            lock (_lock)
            {
                switch (user.MfaKind)
                {
                    case "radius":
                        var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
                        _radius[key] = new[] { state, code };
                        Log.Info($"RADIUS code for {user.Name}: {code}");
                        return new OtpInitializationResponseContract
                        {
                            Type = "Radius", ResponseMessage = "Enter the code sent to your phone.", State = state, Timeout = 60
                        };
                    case "push":
                        return new OtpInitializationResponseContract { Type = "Push", Timeout = _pushTimeoutSeconds };
                    case "fido2":
                        var registration = !_enrolments.Fido2Keys.ContainsKey(key);
                        var challenge = Json.Write(new Dictionary<string, object>
                        {
                            ["challenge"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                            ["rpId"] = "127.0.0.1", ["user"] = user.Name, ["registration"] = registration
                        });
                        _challenges[key] = challenge;
                        return new OtpInitializationResponseContract
                        {
                            Type = "Fido2", Challenge = challenge, IsRegistrationFlow = registration
                        };
                    default:
                        if (_enrolments.TotpSecrets.ContainsKey(key))
                        {
                            return new OtpInitializationResponseContract { Type = "AlreadySeeded" };
                        }
                        var secret = Totp.NewSecret();
                        _pendingSecrets[key] = secret;
                        return new OtpInitializationResponseContract
                        {
                            Type = "Secret", Secret = secret,
                            OtpAuthUrl = $"otpauth://totp/EvsaTix%20SDP:{Uri.EscapeDataString(user.Name)}?secret={secret}" +
                                         "&issuer=EvsaTix%20SDP&algorithm=SHA1&digits=6&period=30"
                        };
                }
            }
        }

        /// <summary>Checks an OTP of the user's kind; a push waits here for the console's answer.</summary>
        public string Verify(UserEntry user, string otp, string state)
        {
            var key = Key(user);
            switch (user.MfaKind)
            {
                case "radius":
                    lock (_lock)
                    {
                        var ok = _radius.Remove(key, out var pending) && pending[0] == state && pending[1] == otp?.Trim();
                        return ok ? null : "The RADIUS code is not valid.";
                    }
                case "push":
                    return otp == "push" ? WaitForPush(user) : "A push approval was expected.";
                case "fido2":
                    return VerifyFido2(key, otp);
                default:
                    lock (_lock)
                    {
                        if (_enrolments.TotpSecrets.TryGetValue(key, out var secret) && Totp.Verify(secret, otp))
                        {
                            return null;
                        }
                        if (!_pendingSecrets.TryGetValue(key, out secret) || !Totp.Verify(secret, otp))
                        {
                            return "The code is not valid.";
                        }
                        _pendingSecrets.Remove(key);
                        _enrolments.TotpSecrets[key] = secret;
                        Save();
                        return null;
                    }
            }
        }

        public string IssueCookie(ProviderEntry provider, UserEntry user, string deviceId)
        {
            var cookie = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            lock (_lock)
            {
                _enrolments.Cookies[cookie] = $"{provider.Name}/{Key(user)}/{deviceId}";
                Save();
            }
            return cookie;
        }

        public bool HasCookie(string cookie, ProviderEntry provider, UserEntry user, string deviceId)
        {
            lock (_lock)
            {
                return cookie != null && _enrolments.Cookies.TryGetValue(cookie, out var owner) &&
                       owner == $"{provider.Name}/{Key(user)}/{deviceId}";
            }
        }

        public string RadiusCode(string username)
        {
            lock (_lock)
            {
                return _radius.TryGetValue(username.ToLowerInvariant(), out var pending) ? pending[1] : null;
            }
        }

        public bool AnswerPush(string username, bool approve)
        {
            lock (_lock)
            {
                if (!_pushes.Remove(username.ToLowerInvariant(), out var push))
                {
                    return false;
                }
                push.Approved = approve;
                push.Answered.Set();
                return true;
            }
        }

        /// <summary>Forgets the user's TOTP secret, FIDO2 key and on-boarding cookies.</summary>
        public void Reset(string username)
        {
            var key = username.ToLowerInvariant();
            lock (_lock)
            {
                _enrolments.TotpSecrets.Remove(key);
                _enrolments.Fido2Keys.Remove(key);
                foreach (var cookie in _enrolments.Cookies.Where(pair => pair.Value.Split('/')[1] == key).ToList())
                {
                    _enrolments.Cookies.Remove(cookie.Key);
                }
                Save();
            }
        }

        private string WaitForPush(UserEntry user)
        {
            using var push = new Push();
            lock (_lock)
            {
                if (_pushes.Remove(Key(user), out var earlier))
                {
                    earlier.Answered.Set();
                }
                _pushes[Key(user)] = push;
            }
            Log.Info($"Push for {user.Name} is waiting: type 'approve {user.Name}' or 'deny {user.Name}'.");
            if (!push.Answered.Wait(TimeSpan.FromSeconds(_pushTimeoutSeconds)))
            {
                lock (_lock)
                {
                    _pushes.Remove(Key(user));
                }
                return "The push request timed out.";
            }
            return push.Approved ? null : "The push request was denied.";
        }

        private string VerifyFido2(string key, string result)
        {
            string issued;
            lock (_lock)
            {
                if (!_challenges.Remove(key, out issued))
                {
                    return "No FIDO2 challenge is pending.";
                }
            }
            try
            {
                var answer = JObject.Parse(result ?? "");
                var challenge = (string)answer["challenge"];
                if (challenge != issued && challenge != (string)JObject.Parse(issued)["challenge"])
                {
                    return "The FIDO2 result answers another challenge.";
                }
                string publicKey;
                lock (_lock)
                {
                    _enrolments.Fido2Keys.TryGetValue(key, out publicKey);
                }
                var registering = publicKey == null;
                publicKey ??= (string)answer["publicKey"];
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ""), out _);
                // A WebAuthn relying party verifies a signature over the authenticator data and
                // the hash of the client data JSON, DER-encoded for ECDSA, and checks attestation
                // at registration; this stub checks only a fixed-field ECDSA signature over the
                // challenge text and stores the first key it sees.
                if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String((string)answer["signature"] ?? ""),
                        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return "The FIDO2 signature is not valid.";
                }
                if (registering)
                {
                    lock (_lock)
                    {
                        _enrolments.Fido2Keys[key] = publicKey;
                        Save();
                    }
                }
                return null;
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is Newtonsoft.Json.JsonException)
            {
                return "The FIDO2 result is malformed: " + e.Message;
            }
        }

        private static string Key(UserEntry user)
        {
            return user.Name.ToLowerInvariant();
        }

        private void Save()
        {
            File.WriteAllText(_file, Serializer.ToJson(_enrolments));
        }

        private sealed class Push : IDisposable
        {
            public ManualResetEventSlim Answered { get; } = new ManualResetEventSlim();
            public bool Approved { get; set; }

            public void Dispose()
            {
                Answered.Dispose();
            }
        }

        [DataContract]
        private class Enrolments
        {
            [DataMember(Name = "totpSecrets")]
            public Dictionary<string, string> TotpSecrets { get; set; } = new Dictionary<string, string>();

            [DataMember(Name = "fido2Keys")]
            public Dictionary<string, string> Fido2Keys { get; set; } = new Dictionary<string, string>();

            /// <summary>On-boarding cookie → "provider/user/deviceId".</summary>
            [DataMember(Name = "cookies")]
            public Dictionary<string, string> Cookies { get; set; } = new Dictionary<string, string>();
        }
    }
}
