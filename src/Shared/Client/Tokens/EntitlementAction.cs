using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Class to represent actions suitable for Firewall.
    /// </summary>
    public class EntitlementAction
    {
        public string Action { get; set; }

        public string Subtype { get; set; }

        /// <summary>
        /// No list is initialized here; each stays null until set, so check before iterating.
        /// </summary>
        public List<string> Hosts { get; set; }

        public List<string> Ports { get; set; }

        public List<string> Types { get; set; }
    }
}
