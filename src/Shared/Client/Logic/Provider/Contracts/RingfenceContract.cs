/*
 * Serializable firewall rule entry with value equality: two contracts are equal when they share a
 * runtime type, their four strings match and their host and port lists match via ContentEquals.
 */
using System;
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Logic.Provider.Contracts
{
    [System.Runtime.Serialization.DataContract]
    public class RingfenceContract
    {
	    [System.Runtime.Serialization.DataMember(Name = "name")]  
	    public string Name;
	    
        [System.Runtime.Serialization.DataMember(Name = "action")] 
        public string Action { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "protocol")] 
        public string Protocol { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "direction")] 
        public string Direction { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "hosts")] 
        public List<string> Hosts { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "ports")] 
        public List<string> Ports { get; set; }

        /// <summary>
        /// Only reached after the public Equals has ruled out null and a different type; static
        /// string.Equals treats two nulls as equal.
        /// </summary>
        private bool Equals(RingfenceContract other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Action, other.Action) && string.Equals(Protocol, other.Protocol) && string.Equals(Direction, other.Direction) && Hosts.ContentEquals(other.Hosts) && Ports.ContentEquals(other.Ports);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Comparing exact runtime types means a subclass instance never equals a base-class
            // instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((RingfenceContract) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Name != null ? Name.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ (Action != null ? Action.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Direction != null ? Direction.GetHashCode() : 0);
                // Lists add only their Count, so hashing never walks the entries and contracts
                // differing only in host or port values collide.
                hashCode = (hashCode * 397) ^ (Hosts != null ? Hosts.Count : 0);
                hashCode = (hashCode * 397) ^ (Ports != null ? Ports.Count : 0);
                return hashCode;
            }
        }

        public override string ToString()
        {
            // Hosts and Ports print through List.ToString, which gives the type name rather than
            // the entries.
            return $"{nameof(Name)}: {Name}, {nameof(Action)}: {Action}, {nameof(Protocol)}: {Protocol}, {nameof(Direction)}: {Direction}, {nameof(Hosts)}: {Hosts}, {nameof(Ports)}: {Ports}";
        }
    }
}
