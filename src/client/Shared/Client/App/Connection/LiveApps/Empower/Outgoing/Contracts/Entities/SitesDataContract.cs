using System.Text.Json.Serialization;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class SitesDataContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("connected")]
    public bool Connected { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("gateway")]
    public string Gateway { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("trafficMode")]
    public TrafficMode TrafficMode { get; set; }

    [JsonPropertyName("entitlementCount")]
    public int EntitlementCount { get; set; }
}
