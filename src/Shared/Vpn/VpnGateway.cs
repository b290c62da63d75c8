/*
 * A site's gateway whose "address" member is parsed into Hostname and Port when set and rebuilt
 * from them when read. IPv6 hosts are bracketed, and port 443 is used when no port is given.
 * Equality compares id, protocol, weight, host and port. The health fields are not data members
 * and play no part in equality.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// A gateway of a deployed site, read from the site configuration ("id", "address" as host:port, "protocol", "weight").
    /// </summary>
    [DataContract]
    public class VpnGateway
    {
        public const int DefaultPort = 443;

        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "protocol")] public string Protocol { get; set; }
        [DataMember(Name = "weight")] public int Weight { get; set; }

        public string Hostname { get; set; }
        public int Port { get; set; } = DefaultPort;

        [DataMember(Name = "address")]
        public string Address
        {
            // Hostname "a" with Port 443 gives "a:443". A host containing colons is written as
            // "[a::b]:443".
            get => Hostname.Contains(":") ? $"[{Hostname}]:{Port}" : $"{Hostname}:{Port}";
            set
            {
                var portSeparator = value.LastIndexOf(':');
                var bracketEnd = value.LastIndexOf(']');
                // A trailing port is split off only after a closing bracket, or when the value has
                // exactly one colon. "[a::b]:8443" gives host "[a::b]" and port 8443. "a:80" gives
                // "a" and 80. A bare "a::b" or "a" keeps the whole value with port 443. A
                // non-numeric port throws from int.Parse.
                if (portSeparator > bracketEnd && (bracketEnd >= 0 || value.IndexOf(':') == portSeparator))
                {
                    Hostname = value.Substring(0, portSeparator);
                    Port = int.Parse(value.Substring(portSeparator + 1));
                }
                else
                {
                    Hostname = value;
                    Port = DefaultPort;
                }
                // Runs on both branches, so "[a::b]" with no port also ends up as "a::b".
                Hostname = Hostname.Trim('[', ']');
            }
        }

        public DateTime DeadAt { get; set; }
        public uint AppsTotal { get; set; }
        public uint AppsUnhealthy { get; set; }
        public DateTime AppsHealthTime { get; set; }

        public override bool Equals(object obj)
        {
            return obj is VpnGateway other && Id == other.Id && Protocol == other.Protocol && Weight == other.Weight &&
                   Hostname == other.Hostname && Port == other.Port;
        }

        public override int GetHashCode()
        {
            // Uses Id only. Gateways equal under Equals share an Id, so they share a hash, and a
            // null Id hashes to 0.
            return Id != null ? Id.GetHashCode() : 0;
        }
    }
}
