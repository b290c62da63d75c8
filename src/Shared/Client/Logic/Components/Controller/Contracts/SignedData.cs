/*
 * Bundles three strings, a piece of data, a certificate and a signature, serialized under "data",
 * "certificate" and "signature".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class SignedData
    {
        [DataMember(Name = "data")]
        public string Data { get; set; }

        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }

        [DataMember(Name = "signature")]
        public string Signature { get; set; }
    }
}
