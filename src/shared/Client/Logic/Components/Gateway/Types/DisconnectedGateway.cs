/*
 * Serializable record naming a site and a gateway id.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public class DisconnectedGateway
{
    /// <summary>
    /// JsonInclude makes System.Text.Json write these public fields, which it skips by default;
    /// ConfigId is the same literal for every instance.
    /// </summary>
    [JsonInclude] [JsonPropertyName("id")] public readonly string ConfigId;
    [JsonInclude] [JsonPropertyName("site-id")] public readonly string SiteId;
    [JsonInclude] [JsonPropertyName("gw-id")] public readonly string GatewayId;

    public DisconnectedGateway(string siteId, string gatewayId)
    {
        ConfigId   = "staticid";
        SiteId     = siteId;
        GatewayId = gatewayId;
    }
}
