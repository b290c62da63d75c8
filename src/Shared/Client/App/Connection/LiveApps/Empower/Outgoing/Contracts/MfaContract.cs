/*
 * Data contract for one-time-password details. Each member is omitted when null, and OtpAuthUrl is
 * written under the key otpUrl, not otpAuthUrl.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class MfaContract
	{
		#region Methods

		[DataMember(Name = "otpMessage", EmitDefaultValue = false)]
		public string OtpMessage;

		[DataMember(Name = "otpBarcode", EmitDefaultValue = false)]
		public string OtpBarcode;

		[DataMember(Name = "otpSecret", EmitDefaultValue = false)]
		public string OtpSecret;

		[DataMember(Name = "otpUrl", EmitDefaultValue = false)]
		public string OtpAuthUrl;

		#endregion
	}
}
