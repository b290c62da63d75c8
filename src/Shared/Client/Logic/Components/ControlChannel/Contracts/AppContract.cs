/*
 * Data contracts for an app entry on the control channel: a display name, a status, one app data
 * item and a list of them, plus remedies. Each DataMember name gives the JSON key, so renaming one
 * changes the wire format.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    [DataContract]
    public class AppContract
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "appData")]
        public AppDataContract AppData { get; set; }

        /// <summary>
        /// Carried alongside the single AppData above, each under its own key.
        /// </summary>
        [DataMember(Name = "appDatas")]
        public List<AppDataContract> AppDatas { get; set; }

        [DataMember(Name = "remedies")]
        public List<AppRemedyContract> Remedies { get; set; }
    }

    [DataContract]
    public class AppDataContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Sent as a number, not a string.
        /// </summary>
        [DataMember(Name = "colorCode")]
        public int ColorCode { get; set; }
    }

    [DataContract]
    public class AppRemedyContract
    {
        /// <summary>
        /// A remedy is described by a method name, an active flag, and parameters under the key
        /// 'params'.
        /// </summary>
        [DataMember(Name = "method")]
        public string Method { get; set; }

        [DataMember(Name = "active")]
        public bool Active { get; set; }

        [DataMember(Name = "params")]
        public AppRemedyParamsContract Params { get; set; }
    }
}
