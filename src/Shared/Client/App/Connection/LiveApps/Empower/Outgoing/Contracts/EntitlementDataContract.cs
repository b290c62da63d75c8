/*
 * Data contracts describing an entitlement by name, site, conditions and a list of actions. Each
 * action holds hosts, ports and types as string lists. All members are auto properties written
 * under their DataMember keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class EntitlementDataContract
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "site")]
		public string Site { get; set; }

		[DataMember(Name = "actions")]
		public List<EntitlementActionDataContract> Actions { get; set; }

		[DataMember(Name = "conditions")]
		public List<string> Conditions { get; set; }
	}

	[DataContract]
	public class EntitlementActionDataContract
	{
		[DataMember(Name = "action")]
		public string Action { get; set; }

		[DataMember(Name = "subtype")]
		public string Subtype { get; set; }

		[DataMember(Name = "hosts")]
		public List<string> Hosts { get; set; }

		/// <summary>
		/// Ports are held as strings rather than numbers.
		/// </summary>
		[DataMember(Name = "ports")]
		public List<string> Ports { get; set; }

		[DataMember(Name = "types")]
		public List<string> Types { get; set; }
	}
}
