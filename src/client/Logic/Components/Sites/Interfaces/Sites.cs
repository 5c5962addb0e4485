using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Snapshot of the status of all sites, keyed by site name.
    /// </summary>
    public class Sites
    {
        public Sites() : this(null)
        {
        }

        public Sites(Dictionary<string, SiteStatus>? statuses)
        {
            Statuses = statuses ?? new Dictionary<string, SiteStatus>();
        }

        public Dictionary<string, SiteStatus> Statuses { get; }
    }
}
