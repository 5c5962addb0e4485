using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    public class EntitlementSiteInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("spaKey")]
        public string? SpaKey { get; set; }

        [JsonPropertyName("spaKeyName")]
        public string? SpaKeyName { get; set; }

        [JsonPropertyName("routes")]
        public List<string>? Routes { get; set; }

        [JsonPropertyName("excludedRoutes")]
        public List<string>? ExcludedRoutes { get; set; }

        [JsonPropertyName("gateways")]
        public List<GatewayInfo> Gateways { get; set; } = new();

        [JsonPropertyName("connectionBrokers")]
        public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new();

        [JsonPropertyName("entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }

        /// <summary>
        /// Version of the gateway control channel API.
        /// </summary>
        [JsonPropertyName("apiVersion")]
        public int ApiVersion { get; set; }
    }
}
