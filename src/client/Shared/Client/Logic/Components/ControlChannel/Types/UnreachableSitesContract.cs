using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Params of the "unreachable-sites" request to a gateway.
/// </summary>
public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("sites")]
    public IEnumerable<string> Sites { get; set; }
}
