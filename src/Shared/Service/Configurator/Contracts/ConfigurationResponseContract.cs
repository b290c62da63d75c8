/*
 * Reply shapes for a configuration request: an overall success flag plus the list of per-step
 * results that ConfigureParser produces.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Service.Configurator.Contracts
{
    [DataContract]
    public class ConfigurationResponseContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Because EmitDefaultValue is false, the results key is left out entirely when the list is
        /// null.
        /// </summary>
        [DataMember(Name = "results", EmitDefaultValue = false)]
        public List<ParseResultContract> Results { get; set; }

        public override string ToString()
        {
            return
                $"{nameof(Success)}: {Success}, {nameof(Results)}: {Results.ToArrayString()}";
        }
    }

    [DataContract]
    public class ParseResultContract
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "response")]
        public string Response { get; set; }

        /// <summary>
        /// Formats one step's outcome for logging as its success flag followed by its message text.
        /// </summary>
        public override string ToString()
        {
            return
                $"{nameof(Success)}: {Success}, {nameof(Response)}: {Response}";
        }
    }
}
