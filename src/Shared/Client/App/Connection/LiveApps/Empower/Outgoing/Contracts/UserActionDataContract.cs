/*
 * Data contract describing a user action, with status flags and optional OTP, update and expiry
 * details. Members from id through show are always written, while the later ones marked
 * EmitDefaultValue = false are left out when null or false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class UserActionDataContract
	{
		#region Methods

		[DataMember(Name = "id")]
		public string Id;

		[DataMember(Name = "message")]
		public string Message;

		[DataMember(Name = "source")]
		public string Source;

		/// <summary>
		/// Serialized under the key error, not errorMessage.
		/// </summary>
		[DataMember(Name = "error")]
		public string ErrorMessage;

		[DataMember(Name = "type")]
		public string Type;

		[DataMember(Name = "processing")]
		public bool Processing;

		[DataMember(Name = "success")]
		public bool Success;

		[DataMember(Name = "show")]
		public bool Show;

		[DataMember(Name = "providerName", EmitDefaultValue = false)]
		public string ProviderName;

		[DataMember(Name = "secret", EmitDefaultValue = false)]
		public string Secret;

		[DataMember(Name = "barcode", EmitDefaultValue = false)]
		public string Barcode;

		[DataMember(Name = "otpUrl", EmitDefaultValue = false)]
		public string OtpUrl;

		/// <summary>
		/// Flags from here on are omitted when false, so a reader must treat a missing key as
		/// false.
		/// </summary>
		[DataMember(Name = "isInformed", EmitDefaultValue = false)]
		public bool IsInformed;

		[DataMember(Name = "isDownloading", EmitDefaultValue = false)]
		public bool IsDownloading;

		[DataMember(Name = "updateLink", EmitDefaultValue = false)]
		public string UpdateLink;

		/// <summary>
		/// Held as a string, so the day count is written as JSON text, not as a number.
		/// </summary>
		[DataMember(Name = "expirationDays", EmitDefaultValue = false)]
		public string ExpirationDays;

		[DataMember(Name = "redHatSeven", EmitDefaultValue = false)]
		public bool RedHatSeven;

		#endregion
	}
}
