using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    public class GatewayInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("vpnProtocol")]
        public ConnectionHandshake VpnProtocol { get; set; }

        [JsonPropertyName("weight")]
        public int Weight { get; set; }
    }
}
