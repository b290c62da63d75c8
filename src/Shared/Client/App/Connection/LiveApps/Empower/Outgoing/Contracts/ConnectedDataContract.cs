/*
 * Carries the lists and setup data sent out when a connection is made, under camel-case JSON
 * names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class ConnectedDataContract
	{
		#region Methods

		[DataMember(Name = "sites")]
		public List<SitesDataContract> Sites;

		[DataMember(Name = "userActions")]
		public List<UserActionDataContract> UserActions;

		[DataMember(Name = "appShortcuts")]
		public List<AppShortcutContract> AppShortcuts;

		[DataMember(Name = "entitlements")]
		public List<EntitlementDataContract> Entitlements;

		/// <summary>
		/// EmitDefaultValue = true keeps "setup" in the JSON even when it is null.
		/// </summary>
		[DataMember(Name = "setup", EmitDefaultValue = true)]
		public SetupContract Setup;

		#endregion
	}
}
