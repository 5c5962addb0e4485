using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppDataContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = "";

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("colorCode")]
    public int ColorCode { get; set; }
}
