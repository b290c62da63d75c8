/*
 * Wraps a claims token string together with its parsed details: id, distinguished name, user and
 * expiry. Identity is the token string alone, because the operators, Equals and the hash all
 * ignore Info, so two instances with the same string but different details are equal.
 */
using System;

namespace Shared.Client.Tokens
{
    public class ClaimsToken
    {
        public ClaimsToken(string token, ClaimsTokenInfo claimsTokenInfo)
        {
            Token = token;
            Info = claimsTokenInfo;
        }

        public ClaimsTokenInfo Info { get; }
        public string Token { get; }

        public override string ToString()
        {
            return $"[ClaimsToken: Token '{Token}', Info '{Info}']";
        }

        public static bool operator ==(ClaimsToken a, ClaimsToken b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }

            // String equality is ordinal and null-safe, so two tokens whose strings are both null
            // compare equal.
            return a.Token == b.Token;
        }

        public static bool operator !=(ClaimsToken a, ClaimsToken b)
        {
            return !(a == b);
        }

        protected bool Equals(ClaimsToken other)
        {
            return Equals(Token, other.Token);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((ClaimsToken)obj);
        }

        public override int GetHashCode()
        {
            // A null token hashes to 0, and the hash uses only Token, matching Equals.
            return (Token?.GetHashCode() ?? 0) * 397;
        }
    }

    /// <summary>
    /// A plain value type with no equality override, so comparisons fall back to default struct
    /// equality over all four properties.
    /// </summary>
    public struct ClaimsTokenInfo
    {
        public ClaimsTokenInfo(string tokenId, string distinguishedName, string username, DateTime expirationTime)
        {
            TokenId = tokenId;
            DistinguishedName = distinguishedName;
            Username = username;
            ExpirationTime = expirationTime;
        }


        public string TokenId { get; }
        public string DistinguishedName { get; }
        public string Username { get; }
        public DateTime ExpirationTime { get; }

        public override string ToString()
        {
            // Username is left out of this text.
            return $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, ExpirationTime: {ExpirationTime}";
        }
    }
}
