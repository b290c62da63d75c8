/*
 * Data contract bundling a view name with its data and the settings and session details. ViewData
 * is typed object, so its JSON shape depends on whatever value is assigned to it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class SetModelContract
	{
		#region Methods

		[DataMember(Name = "view")]
		public string View;

		[DataMember(Name = "viewData")]
		public object ViewData;

		[DataMember(Name = "appSettings")]
		public AppSettingsDataContract AppSettings;

		[DataMember(Name = "sessionDetails")]
		public SessionDetailsContract SessionDetails;

		#endregion
	}
}
