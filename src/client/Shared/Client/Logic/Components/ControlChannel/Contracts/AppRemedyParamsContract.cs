using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppRemedyParamsContract
{
    [JsonPropertyName("claimSuffix")]
    public string ClaimsSuffix { get; set; } = "";

    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
