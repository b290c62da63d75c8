/*
 * Data contracts for the login view, including an optional certificate login section that lists
 * certificates and the thumbprint of the selected one. Members of LoginViewContract and
 * CertificateLoginContract set EmitDefaultValue = false, so a null string or list, a false flag or
 * an absent nested object is left out of the output entirely.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class LoginViewContract
	{
		#region Methods

		[DataMember(Name = "username", EmitDefaultValue = false)]
		public string Username;

		/// <summary>
		/// Because default values are omitted, a false value produces no rememberMe key at all, so
		/// a reader must treat a missing key as false.
		/// </summary>
		[DataMember(Name = "rememberMe", EmitDefaultValue = false)]
		public bool RememberMe;

		[DataMember(Name = "type", EmitDefaultValue = false)]
		public string Type;

		[DataMember(Name = "certificateLogin", EmitDefaultValue = false)]
		public CertificateLoginContract CertificateLogin;

		[DataMember(Name = "externalProcessing", EmitDefaultValue = false)]
		public bool ExternalProcessing;

		[DataMember(Name = "externalErrorMessage", EmitDefaultValue = false)]
		public string ExternalErrorMessage;

		[DataMember(Name = "logoutMessage", EmitDefaultValue = false)]
		public string LogoutMessage;

		[DataMember(Name = "useStoredCredentials", EmitDefaultValue = false)]
		public bool UseStoredCredentials;

		#endregion
	}

	[DataContract]
	public class CertificateLoginContract
	{
		[DataMember(Name = "certificates", EmitDefaultValue = false)]
		public List<CertificateContract> Certificates;

		[DataMember(Name = "selectedCertificateThumbprint", EmitDefaultValue = false)]
		public string SelectedCertificateThumbprint;
	}

	/// <summary>
	/// CertificateContract members have no EmitDefaultValue setting, so each certificate entry
	/// always carries all four keys, including any that are null.
	/// </summary>
	[DataContract]
	public class CertificateContract
	{
		[DataMember(Name = "thumbprint")]
		public string Thumbprint;

		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "issuer")]
		public string Issuer;

		[DataMember(Name = "subjectAlternativeName")]
		public string SubjectAlternativeName;
	}
}
