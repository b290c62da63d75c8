/*
 * Data contract that carries only an integer, serialized under the key "version".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    [DataContract]
    public class VersionContract
    {
        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
