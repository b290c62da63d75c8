/*
 * Groups the setup, login view and MFA contracts into one object; EmitDefaultValue = true writes
 * each key even when its member is null.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class LoginDataContract
	{
		#region Methods

		[DataMember(Name = "setup", EmitDefaultValue = true)]
		public SetupContract Setup;

		[DataMember(Name = "login", EmitDefaultValue = true)]
		public LoginViewContract LoginView;

		[DataMember(Name = "mfa", EmitDefaultValue = true)]
		public MfaContract Mfa;

		#endregion
	}
}
