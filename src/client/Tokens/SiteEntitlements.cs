using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Tokens
{
    public class SiteEntitlements
    {
        public SiteEntitlements(string name, List<Entitlement> entitlements)
        {
            Name = name;
            Entitlements = entitlements;
        }

        /// <summary>
        /// Name of the site.
        /// </summary>
        public string Name { get; }

        public List<Entitlement> Entitlements { get; }

        public string ToEntitlementLogString()
        {
            return $"Site '{Name}': {Entitlements.Count} entitlement(s) " +
                   $"[{string.Join(", ", Entitlements.Select(entitlement => entitlement.Name))}]";
        }
    }
}
