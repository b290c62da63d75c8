/*
 * Data contracts for an app shortcut and its remedies. Each member is written under the key in its
 * DataMember attribute, and AppShortcutContract nests a list of AppShortcutRemedyContract entries
 * under the remedies key.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class AppShortcutContract
	{
		[DataMember(Name = "id")]
		public string Id;

		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "siteName")]
		public string SiteName;

		[DataMember(Name = "siteShortName")]
		public string SiteShortName;

		[DataMember(Name = "description")]
		public string Description;

		[DataMember(Name = "blockedDescription")]
		public string BlockedDescription;

		/// <summary>
		/// Unlike its neighbors this member is a property, but DataMember applies to fields and
		/// properties alike, so it serializes the same way.
		/// </summary>
		[DataMember(Name = "entitlementName")]
		public string EntitlementName { get; set; }

		[DataMember(Name = "uri")]
		public string Uri;

		/// <summary>
		/// Held as an int, so it is written as a JSON number, not a string.
		/// </summary>
		[DataMember(Name = "colorCode")]
		public int ColorCode;

		[DataMember(Name = "isAvailable")]
		public bool IsAvailable;

		[DataMember(Name = "isConnecting")]
		public bool IsConnecting;

		[DataMember(Name = "remedies")]
		public List<AppShortcutRemedyContract> Remedies;
	}

	/// <summary>
	/// One entry of the remedies list; all three members are written even at their default values.
	/// </summary>
	[DataContract]
	public class AppShortcutRemedyContract
	{
		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "type")]
		public string Type;

		[DataMember(Name = "active")]
		public bool Active;
	}
}
