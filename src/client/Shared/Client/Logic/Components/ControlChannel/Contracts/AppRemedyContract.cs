using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppRemedyContract
{
    [JsonPropertyName("method")]
    public string Method { get; set; } = "";

    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }

    [JsonPropertyName("params")]
    public AppRemedyParamsContract Params { get; set; } = new();
}
