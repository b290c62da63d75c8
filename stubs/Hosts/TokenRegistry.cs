// Stands in for the controller's token service: mints claims and entitlement tokens the way the client's TokenParser
// reads them and keeps every token it minted, so the gateway stand-ins can check the tokens they are
// sent (unknown, expired or revoked).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;

namespace Hosts
{
    public enum TokenStatus
    {
        Valid,
        Unknown,
        Expired,
        Revoked
    }

    public sealed class MintedToken
    {
        public string Id { get; internal set; }

        /// <summary>The token string as the client sends it.</summary>
        public string Token { get; internal set; }

        public string Username { get; internal set; }

        public string Provider { get; internal set; }

        public string DeviceId { get; internal set; }

        /// <summary>The site of an entitlement token; null for a claims token.</summary>
        public string Site { get; internal set; }

        /// <summary>The claims token an entitlement token was minted for (its own id for a claims token).</summary>
        public string ClaimsTokenId { get; internal set; }

        public DateTime Expires { get; internal set; }

        public bool Revoked { get; internal set; }

        /// <summary>The plain claims of a claims token.</summary>
        public Dictionary<string, object> PlainClaims { get; internal set; }

        public bool IsClaimsToken => Site == null;

        public override string ToString()
        {
            var kind = IsClaimsToken ? "claims" : "entitlement " + Site;
            return $"{Id} {kind} {Username}@{Provider} device {DeviceId} expires {Iso(Expires)}{(Revoked ? " REVOKED" : "")}";
        }

        internal static string Iso(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }

    public sealed class TokenRegistry
    {
        private const string Header = "{\"alg\":\"HS256\",\"typ\":\"JWT\",\"zip\":\"DEF\"}";
        private readonly object _lock = new object();
        private readonly Dictionary<string, MintedToken> _byToken = new Dictionary<string, MintedToken>();
        private readonly List<MintedToken> _minted = new List<MintedToken>();
        private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
        private readonly TimeSpan _lifetime;

        public TokenRegistry(TimeSpan lifetime)
        {
            _lifetime = lifetime;
        }

        public static string DistinguishedName(string deviceId, string username, string provider)
        {
            return $"CN={deviceId},CN={username},OU={provider}";
        }

        public MintedToken MintClaimsToken(string provider, string username, string deviceId,
            Dictionary<string, object> plainClaims)
        {
            var id = Guid.NewGuid().ToString();
            var minted = new MintedToken
            {
                Id = id, Username = username, Provider = provider, DeviceId = deviceId, ClaimsTokenId = id,
                Expires = DateTime.UtcNow.Add(_lifetime), PlainClaims = plainClaims
            };
            minted.Token = Encode(new ClaimsTokenContract
            {
                TokenId = id,
                DistinguishedName = DistinguishedName(deviceId, username, provider),
                Expires = MintedToken.Iso(minted.Expires),
                PlainClaims = plainClaims
            });
            return Keep(minted);
        }

        /// <summary>Fills in id, issue and expiry times and the claims token id of the payload, and mints it.</summary>
        public MintedToken MintEntitlementToken(MintedToken claims, string site, EntitlementTokenContract payload)
        {
            var minted = new MintedToken
            {
                Id = Guid.NewGuid().ToString(), Username = claims.Username, Provider = claims.Provider,
                DeviceId = claims.DeviceId, Site = site, ClaimsTokenId = claims.Id, Expires = DateTime.UtcNow.Add(_lifetime)
            };
            payload.TokenId = minted.Id;
            payload.Issued = MintedToken.Iso(DateTime.UtcNow);
            payload.Expires = MintedToken.Iso(minted.Expires);
            payload.ClaimsTokenId = claims.Id;
            minted.Token = Encode(payload);
            return Keep(minted);
        }

        /// <summary>The minted token with this token string, or null.</summary>
        public MintedToken Find(string token)
        {
            lock (_lock)
            {
                return token != null && _byToken.TryGetValue(token.Trim(), out var minted) ? minted : null;
            }
        }

        public TokenStatus CheckClaimsToken(string token)
        {
            return Status(Find(token), minted => minted.IsClaimsToken);
        }

        public TokenStatus CheckEntitlementToken(string token, string site)
        {
            return Status(Find(token), minted => minted.Site == site);
        }

        /// <summary>Revokes the token with this id, or every token of the user with this name; returns how many.</summary>
        public int Revoke(string idOrUsername)
        {
            lock (_lock)
            {
                var matching = _minted.Where(minted => !minted.Revoked && (minted.Id == idOrUsername ||
                    string.Equals(minted.Username, idOrUsername, StringComparison.OrdinalIgnoreCase))).ToList();
                matching.ForEach(minted => minted.Revoked = true);
                return matching.Count;
            }
        }

        /// <summary>The tokens minted so far, oldest first, all or those of one user.</summary>
        public List<MintedToken> Minted(string username = null)
        {
            lock (_lock)
            {
                return _minted.Where(minted => username == null ||
                    string.Equals(minted.Username, username, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>Logs the claims of an untrusted claims token (base64 of {"plain":{...}}) received from a client.</summary>
        public static void LogUntrustedClaims(string source, string untrustedClaimsToken)
        {
            if (string.IsNullOrEmpty(untrustedClaimsToken))
            {
                Log.Info($"{source}: no untrusted claims token.");
                return;
            }
            try
            {
                Log.Info($"{source}: untrusted claims {Encoding.UTF8.GetString(Convert.FromBase64String(untrustedClaimsToken))}");
            }
            catch (FormatException)
            {
                Log.Warn($"{source}: untrusted claims token is not base64: {untrustedClaimsToken}");
            }
        }

        private static TokenStatus Status(MintedToken minted, Func<MintedToken, bool> kind)
        {
            if (minted == null || !kind(minted))
            {
                return TokenStatus.Unknown;
            }
            if (minted.Revoked)
            {
                return TokenStatus.Revoked;
            }
            return minted.Expires <= DateTime.UtcNow ? TokenStatus.Expired : TokenStatus.Valid;
        }

        private MintedToken Keep(MintedToken minted)
        {
            lock (_lock)
            {
                _byToken[minted.Token] = minted;
                _minted.Add(minted);
            }
            return minted;
        }

        private string Encode(object payload)
        {
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
            {
                zlib.Write(Encoding.UTF8.GetBytes(Json.Write(payload)));
            }
            var signed = Convert.ToBase64String(Encoding.UTF8.GetBytes(Header)) + "." + Convert.ToBase64String(compressed.ToArray());
            return signed + "." + Convert.ToBase64String(HMACSHA256.HashData(_signingKey, Encoding.UTF8.GetBytes(signed)));
        }
    }
}
