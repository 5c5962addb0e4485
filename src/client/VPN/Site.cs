using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// A site as shown to the user (UI and headless status).
    /// </summary>
    public class Site
    {
        public Site(SiteInfo siteInfo)
        {
            Name = siteInfo.SiteId;
            Gateway = siteInfo.GatewayName;
        }

        public string Name { get; }

        public string Gateway { get; }

        public bool Connected { get; init; }

        public bool Unreachable { get; init; }

        public TrafficMode TrafficMode { get; init; }

        public string Description { get; set; }

        public int EntitlementCount { get; set; }
    }
}
