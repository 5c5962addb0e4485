namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public EntitlementToken(string raw, EntitlementTokenInfo tokenInfo, EntitlementSiteInfo siteInfo,
            SiteEntitlements siteEntitlements)
        {
            Raw = raw;
            TokenInfo = tokenInfo;
            SiteInfo = siteInfo;
            SiteEntitlements = siteEntitlements;
        }

        /// <summary>
        /// The raw JWT as received from the controller; handed unchanged to the gateways.
        /// </summary>
        public string Raw { get; }

        public EntitlementTokenInfo TokenInfo { get; }

        public EntitlementSiteInfo SiteInfo { get; }

        public SiteEntitlements SiteEntitlements { get; }
    }
}
