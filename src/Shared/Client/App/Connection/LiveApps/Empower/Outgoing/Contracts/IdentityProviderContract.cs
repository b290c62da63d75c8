/*
 * Data contract listing identity provider names along with a default and a selected one, each
 * written under its DataMember key; nothing here checks that either appears in providers.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class IdentityProviderContract
	{
		#region Methods

		[DataMember(Name = "providers")]
		public string[] Providers;

		[DataMember(Name = "defaultProvider")]
		public string DefaultProvider;

		[DataMember(Name = "selectedProvider")]
		public string SelectedProvider;

		#endregion
	}
}
