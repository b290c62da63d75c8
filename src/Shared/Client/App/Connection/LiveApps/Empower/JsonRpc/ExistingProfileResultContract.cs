/*
 * Maps the JSON member "name" of an existing-profile result.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
	[DataContract]
	public class ExistingProfileResultContract
	{
		#region Methods

		[DataMember(Name = "name")]
		public string Name { get; set; }

		#endregion
	}
}
