using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Seconds left before the token must be renewed.</summary>
    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}
