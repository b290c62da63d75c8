/*
 * SPA settings whose mode is none or udp-tcp, serialized as the JSON fields mode, name and key,
 * and compared by value over all three.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    [DataContract]
    public class SpaConfigWithMode
    {
        public const string ModeNone = "none";
        public const string ModeUdpTcp = "udp-tcp";

        [DataMember(Name = "mode")] public string Mode { get; set; }

        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "key")] public string Key { get; set; }

        public override bool Equals(object obj)
        {
            return obj is SpaConfigWithMode other && Mode == other.Mode && Name == other.Name && Key == other.Key;
        }

        /// <summary>
        /// Equal objects concatenate to the same text, so equal objects get equal hashes; unequal
        /// ones can collide, e.g. Name "ab" with Key "c" and Name "a" with Key "bc".
        /// </summary>
        public override int GetHashCode()
        {
            return (Mode + Name + Key).GetHashCode();
        }

        /// <summary>
        /// Leaves the key out.
        /// </summary>
        public override string ToString()
        {
            return $"Mode: {Mode}, Name: {Name}";
        }
    }
}
