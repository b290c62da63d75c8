/*
 * Wraps a list of provider name objects under the data key and prints them with ToArrayString.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class ProviderNamesContract
    {
        [DataMember(Name = "data")]
        public List<ProviderNameObject> Data { get; set; }

        public override string ToString()
        {
            return "Data: " + Data.ToArrayString();
        }
    }
}
