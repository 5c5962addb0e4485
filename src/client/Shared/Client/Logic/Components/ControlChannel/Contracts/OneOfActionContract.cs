using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class OneOfActionContract
{
    /// <summary>"display-message", "otp-authentication", "password-authentication" or "reason".</summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; } = "";

    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }
}
