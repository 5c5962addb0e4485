using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Status of one site as reported by the VPN driver ("status" message).
    /// </summary>
    public class SiteStatus
    {
        /// <summary>"disconnected", "pending", "connected" or "up".</summary>
        [JsonPropertyName("status")]
        public string Status { get; set; }

        /// <summary>Name of the gateway the driver uses for the site.</summary>
        [JsonPropertyName("gw-id")]
        public string GatewayName { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }

        [JsonPropertyName("ip")]
        public string Ip { get; set; }

        [JsonPropertyName("error")]
        public VpnErrorCode VpnErrorCode { get; set; }

        /// <summary>"direct", "direct-via-natt" or "relay".</summary>
        [JsonPropertyName("nat-mode")]
        public string NatMode { get; set; }

        [JsonIgnore]
        public SiteState SiteState => Status?.ToLowerInvariant() switch
        {
            "up" => SiteState.Up,
            "connected" => SiteState.Connected,
            "pending" => SiteState.Pending,
            _ => SiteState.Disconnected
        };

        public override string ToString()
        {
            return $"[SiteStatus: Status '{Status}', Gateway '{GatewayName}', Host '{Host}', Ip '{Ip}', Error '{VpnErrorCode}', NatMode '{NatMode}']";
        }
    }
}
