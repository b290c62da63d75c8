/*
 * Wraps site statuses in a string-keyed dictionary. It starts empty, or holds the given dictionary
 * without copying it.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public class Sites
    {
        public Dictionary<string, SiteStatus> Statuses { get; }

        public Sites()
        {
            Statuses = new Dictionary<string, SiteStatus>();
        }

        public Sites(Dictionary<string, SiteStatus> statuses)
        {
            Statuses = statuses;
        }
    }
}
