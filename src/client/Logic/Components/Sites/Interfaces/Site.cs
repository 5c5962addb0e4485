using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One site of the deploy configuration sent to the VPN driver.
    /// </summary>
    public class Site
    {
        public Site(string name, string ipv4, string ipv6, List<Gateway.Types.Gateway> gateways,
            List<ConnectionBroker> connectionBrokers, bool entitlementBasedRouting, List<string> routes,
            List<string> excludedRoutes, SpaConfigWithMode spa)
        {
            Name = name;
            AllocatedIpv4 = ipv4;
            AllocatedIpv6 = ipv6;
            Gateways = gateways;
            ConnectionBrokers = connectionBrokers;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            Spa = spa;
        }

        [JsonPropertyName("name")]
        public string Name { get; }

        [JsonPropertyName("allocated-ipv4")]
        public string AllocatedIpv4 { get; }

        [JsonPropertyName("allocated-ipv6")]
        public string AllocatedIpv6 { get; }

        [JsonPropertyName("gateways")]
        public List<Gateway.Types.Gateway> Gateways { get; }

        [JsonPropertyName("connection-brokers")]
        public List<ConnectionBroker> ConnectionBrokers { get; }

        [JsonPropertyName("entitlement-based-routing")]
        public bool EntitlementBasedRouting { get; }

        [JsonPropertyName("routes")]
        public List<string> Routes { get; }

        [JsonPropertyName("excluded-routes")]
        public List<string> ExcludedRoutes { get; }

        [JsonPropertyName("spa")]
        public SpaConfigWithMode Spa { get; }

        public override string ToString() => $"[Site: Name '{Name}', Gateways [{string.Join(", ", Gateways)}]]";
    }
}
