using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}
