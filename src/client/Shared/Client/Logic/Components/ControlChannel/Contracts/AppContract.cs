using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppContract
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("appData")]
    public AppDataContract AppData { get; set; } = new();

    [JsonPropertyName("appDatas")]
    public List<AppDataContract>? AppDatas { get; set; }

    [JsonPropertyName("remedies")]
    public List<AppRemedyContract>? Remedies { get; set; }
}
