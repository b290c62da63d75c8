/*
 * Serializable record of application settings. Each field is written under the key named in its
 * DataMember attribute, and because EmitDefaultValue is not set, each one is written even when it
 * is false or null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	[DataContract]
	public class AppSettingsDataContract
	{
		#region Methods

		[DataMember(Name = "autoStart")]
		public bool AutoStart;

		[DataMember(Name = "autoSaml")]
		public bool AutoSaml;

		[DataMember(Name = "clientType")]
		public string ClientType;

		[DataMember(Name = "ringfenceEnabled")]
		public bool RingfenceEnabled;

		[DataMember(Name = "profiles")]
		public List<string> Profiles;

		[DataMember(Name = "selectedProfile")]
		public string SelectedProfile;

		#endregion
	}
}
