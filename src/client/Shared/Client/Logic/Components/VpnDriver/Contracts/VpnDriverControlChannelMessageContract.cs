/*
 * JSON shape of a VPN driver control-channel message: its id, the target site, and the message
 * body kept as an unparsed JsonDocument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("site-id")]
    public string SiteId { get; set; }

    [JsonPropertyName("message")]
    public JsonDocument Message { get; set; }
}
