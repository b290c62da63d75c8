/*
 * JSON data contract with the fields name and key; BuiltIn returns a config named builtin with no
 * key.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// Single packet authorization key: its name and key.
    /// </summary>
    [DataContract]
    public class SpaConfig
    {
        public const string BuiltInName = "builtin";

        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "key")] public string Key { get; set; }

        public static SpaConfig BuiltIn()
        {
            return new SpaConfig { Name = BuiltInName };
        }

        /// <summary>
        /// Only the name is printed, never the key.
        /// </summary>
        public override string ToString()
        {
            return $"Name: {Name}";
        }
    }
}
