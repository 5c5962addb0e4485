using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Gateway "otp-authentication", "password-authentication" and "reason".
/// </summary>
public class RemedyContract
{
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; } = "";

    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
}
