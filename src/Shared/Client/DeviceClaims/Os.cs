/*
 * Data-contract description of an operating system, serialized with lowercase member names.
 * Equality and hashing use the same six fields and leave out Lcid and Parent, so two instances
 * that differ only in locale or parent compare equal.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Shared.Client.DeviceClaims
{
    [DataContract]
    public class Os
    {
        [DataMember(Name = "name")]
        public string Name { get; protected set; }

        [DataMember(Name = "family")]
        public string Family { get; protected set; }

        [DataMember(Name = "version")]
        public string Version { get; protected set; }

        [DataMember(Name = "type")]
        public string Type { get; protected set; }

        [DataMember(Name = "platform")]
        public string Platform { get; protected set; }

        [DataMember(Name = "hostname")]
        public string Hostname { get; protected set; }

        [DataMember(Name = "lcid")]
        public string Lcid { get; protected set; }

        /// <summary>
        /// Left out of the serialized output when it is null.
        /// </summary>
        [DataMember(Name = "parent", EmitDefaultValue = false)]
        public string Parent { get; protected set; }

        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public Os()
        {
        }

        public Os(string name, string family, string version, string type, string platform, string hostname,
            string parent = null)
        {
            Name = name;
            Family = family;
            Version = version;
            Type = type;
            Platform = platform;
            Hostname = hostname;
            // Taken from the current culture at construction time, not passed in, e.g. "1033" for
            // en-US.
            Lcid = CultureInfo.CurrentCulture.LCID.ToString();
            Parent = parent;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var other = obj as Os;
            // Objects that are not an Os compare unequal.
            return other != null && Equals(other);
        }

        /// <summary>
        /// Expects a non-null other; the public Equals checks this before calling.
        /// </summary>
        protected bool Equals(Os other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Family, other.Family) &&
                   string.Equals(Version, other.Version) && string.Equals(Type, other.Type) &&
                   string.Equals(Platform, other.Platform) && string.Equals(Hostname, other.Hostname);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null fields count as 0. Each step multiplies by 397 and XORs in the next field,
                // and unchecked lets the multiplication wrap instead of throwing.
                var hashCode = Name != null ? Name.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Family != null ? Family.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Type != null ? Type.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Platform != null ? Platform.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Hostname != null ? Hostname.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
