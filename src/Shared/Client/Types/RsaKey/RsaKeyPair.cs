/*
 * Value type holding a public and a private key string, with value equality: two pairs are equal
 * when both strings match ordinally, including when both are null, as in default(RsaKeyPair).
 */
using System.Diagnostics.CodeAnalysis;

namespace Shared.Client.Types.RsaKey
{
    [SuppressMessage("ReSharper", "ArrangeThisQualifier")]
    public struct RsaKeyPair
    {
        public RsaKeyPair(string publicKey, string privateKey)
        {
            this.PublicKey = publicKey;
            this.PrivateKey = privateKey;
        }

        public string PublicKey { get; }

        public string PrivateKey { get; }

        public static bool operator==(RsaKeyPair a, RsaKeyPair b)
        {
            return a.Equals(b);
        }

        public static bool operator != (RsaKeyPair a, RsaKeyPair b)
        {
            return !a.Equals(b);
        }

        private bool Equals(RsaKeyPair other)
        {
            return object.Equals(this.PublicKey, other.PublicKey) && object.Equals(this.PrivateKey, other.PrivateKey);
        }

        public override bool Equals(object obj)
        {
            // Returns false for null and for boxed values of any other type before the cast is
            // attempted.
            if (!(obj is RsaKeyPair))
            {
                return false;
            }

            return this.Equals((RsaKeyPair)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null strings count as 0; the public-key hash is scaled by 397 before the XOR, so
                // swapping the two keys usually gives a different hash.
                return ((this.PublicKey != null ? this.PublicKey.GetHashCode() : 0) * 397) ^ (this.PrivateKey != null ? this.PrivateKey.GetHashCode() : 0);
            }
        }
    }
}
