/*
 * More data-contract shapes for the configuration service: a bare success flag, a connection
 * status with optional errors, and a listing of stored settings with one entry per setting.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class GenericContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    [DataContract]
    public class StatusContract
    {
        /// <summary>
        /// This key is left out when the list is null, which is what ServiceUiHandler.GetLastErrors
        /// returns while a new config is pending or before any error.
        /// </summary>
        [DataMember(Name = "errors", EmitDefaultValue = false)]
        public List<string> Errors { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        public override string ToString()
        {
            return $"Errors: {Extensions.EnumerableExtensions.ToArrayString(Errors)}, Status: {Status}";
        }
    }

    [DataContract]
    public class StoredConfigurationContract
    {
        [DataMember(Name = "configs")]
        public List<ConfigurationInformationContract> Configs { get; set; }

        public override string ToString()
        {
            return $"Configs: {Configs.ToArrayString()}";
        }
    }

    [DataContract]
    public class ConfigurationInformationContract
    {
        /// <summary>
        /// IsRequired makes deserialization fail when "type" is absent; the values come from
        /// ConfigureParser's identifier constants.
        /// </summary>
        [DataMember(Name = "type", IsRequired = true)]
        public string Identifier { get; set; }

        /// <summary>
        /// Value and Response default to empty strings, so unconfigured entries serialize as empty
        /// text rather than null.
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; } = "";

        [DataMember(Name = "configured")]
        public bool Configured { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; } = "";

        public override string ToString()
        {
            return
                $"{nameof(Identifier)}: {Identifier}, {nameof(Value)}: {Value}, {nameof(Configured)}: {Configured}, {nameof(Response)}: {Response}";
        }
    }
}
