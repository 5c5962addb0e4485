/*
 * Builds a Site from an entitlement token's site and token information together with the given SPA
 * settings. Each gateway and connection broker in the token is mapped to a client-side object.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var siteName = entitlementToken.SiteInfo.Name;

            // Missing route lists become empty lists, so Site always receives non-null route
            // collections.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            var ipv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var ipv6 = entitlementToken.TokenInfo.AllocatedIpv6;

            // Gateways and ConnectionBrokers have no fallback, so the token must supply both
            // lists.
            var gateways = entitlementToken
                .SiteInfo.Gateways.Select(
                    (gatewayInfo) =>
                        new Gateway(
                            gatewayInfo.Name,
                            gatewayInfo.Host,
                            gatewayInfo.VpnProtocol.ToString().ToLower(),
                            gatewayInfo.Weight
                        )
                )
                .ToList();

            var brokers = entitlementToken
                .SiteInfo.ConnectionBrokers.Select(broker => new ConnectionBroker(broker.Name, broker.Host))
                .ToList();

            return new Site(
                siteName,
                ipv4,
                ipv6,
                gateways,
                brokers,
                entitlementToken.SiteInfo.EntitlementBasedRouting,
                routes,
                excludedRoutes,
                spaConfigWithMode
            );
        }
    }
}
