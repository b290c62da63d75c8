using System;
using System.Text;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Represents certificate information to allow secure connection between the client and Identity Provider
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    [DataContract]
    [Serializable]
    public class SecureCertificate
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Without DataMember, DataContractSerializer skips this property and
        /// SubjectAlternativeName.
        /// </summary>
        public string Issuer { get; set; } // Common Name

        public string SubjectAlternativeName { get; set; }

        /// <summary>
        /// Not serialized, and left null by the parameterless constructor. SignData and FetchDer
        /// then dereference null.
        /// </summary>
        [NonSerialized]
        readonly ISignableSecureCertificate _signableSecureCertificate;

        /// <summary>
        /// A plain field, because SignData passes it as an out argument and a property cannot be
        /// passed by out.
        /// </summary>
        bool _requiresPin;

        [DataMember(Name = "requiresPin")]
        public bool RequiresPin
        {
            get => _requiresPin;
            set => _requiresPin = value;
        }

        public SecureCertificate() { }

        public SecureCertificate(ISignableSecureCertificate signableSecureCertificate)
        {
            _signableSecureCertificate = signableSecureCertificate;
        }

        public byte[] SignData(byte[] data)
        {
            // Each signing overwrites RequiresPin with the value reported by the provider.
            return _signableSecureCertificate.SignSecureCertificateData(this, data, out _requiresPin);
        }

        /// <summary>
        /// Fetches certificate DER form - IMPORTANT ! Note, that not all certificate providers support that.
        /// </summary>
        public byte[] FetchDer()
        {
            return _signableSecureCertificate.FetchSecureCertificateDer(this);
        }

        public static byte[] GetUtcTime()
        {
            var timestamp = DateTime.UtcNow; // Timestamp for replay attack protection
            // The "o" round-trip format of a UTC time gives ISO 8601 with seven fractional digits
            // and a trailing Z.
            return Encoding.UTF8.GetBytes(timestamp.ToString("o"));
        }

        public override string ToString()
        {
            return $"Name: {Name}, Thumbprint: {Id}";
        }
    }
}
