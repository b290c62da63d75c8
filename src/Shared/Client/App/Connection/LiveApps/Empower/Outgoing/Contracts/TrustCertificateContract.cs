/*
 * Data contract for a certificate trust decision: fingerprint, name and whether to trust it, each
 * written under its DataMember key even at its default value.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class TrustCertificateContract
	{
		#region Methods

		[DataMember(Name = "certificateFingerprint")]
		public string CertificateFingerprint;

		[DataMember(Name = "certificateName")]
		public string CertificateName;

		[DataMember(Name = "trustCertificate")]
		public bool TrustCertificate;

		#endregion
	}
}
