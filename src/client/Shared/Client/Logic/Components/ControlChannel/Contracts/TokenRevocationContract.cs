using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRevocationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    /// <summary>Seconds left before the token stops being accepted.</summary>
    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}
