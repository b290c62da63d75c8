/*
 * Data contract summarizing a site: names, description, gateway, connection flag and entitlement
 * count, all written under their DataMember keys even when false, zero or null.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class SitesDataContract
	{
		#region Methods

		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "shortName")]
		public string ShortName;

		[DataMember(Name = "description")]
		public string Description;

		[DataMember(Name = "gateway")]
		public string Gateway;

		[DataMember(Name = "connected")]
		public bool Connected;

		[DataMember(Name = "entitlementCount")]
		public int EntitlementCount;

		#endregion
	}
}
