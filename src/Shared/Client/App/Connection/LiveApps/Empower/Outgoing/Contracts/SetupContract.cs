/*
 * Data contract for setup state, plus a wrapper that places it under the setup key. Only
 * displayName is dropped when null; every other member is written even at its default value.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class SetupContract
	{
		[DataMember(Name = "userApproval", EmitDefaultValue = true)]
		public bool UserApproval;

		[DataMember(Name = "isCreated")]
		public bool IsCreated;

		[DataMember(Name = "displayName", EmitDefaultValue = false)]
		public string DisplayName;

		[DataMember(Name = "selectedProfile")]
		public ProfileOutgoingContract SelectedProfile;
	}

	[DataContract]
	public class SetupDataContract
	{
		[DataMember(Name = "setup", EmitDefaultValue = true)]
		public SetupContract Setup;
	}
}
