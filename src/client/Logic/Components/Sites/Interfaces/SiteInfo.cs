namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Identity of a site logic: the site and the gateway it currently uses.
    /// </summary>
    public class SiteInfo
    {
        public SiteInfo(string siteId)
        {
            SiteId = siteId;
        }

        public string SiteId { get; }

        public string GatewayName { get; set; }
    }
}
