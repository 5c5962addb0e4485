using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<GatewayUpdateContract> Gateways { get; set; } = new();
}
