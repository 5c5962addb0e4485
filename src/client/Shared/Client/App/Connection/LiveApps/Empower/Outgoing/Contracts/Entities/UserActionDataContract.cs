using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class UserActionDataContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; }

    [JsonPropertyName("error")]
    public ErrorContract? Error { get; set; }

    [JsonPropertyName("processing")]
    public bool Processing { get; set; }

    [JsonPropertyName("dismissable")]
    public bool Dismissable { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("initializing")]
    public bool Initializing { get; set; }

    [JsonPropertyName("show")]
    public bool Show { get; set; }

    [JsonPropertyName("notSupported")]
    public bool NotSupported { get; set; }

    [JsonPropertyName("groupIds")]
    public List<string> GroupIds { get; set; }

    [JsonPropertyName("providerName")]
    public string? ProviderName { get; set; }

    [JsonPropertyName("isRenewal")]
    public bool IsRenewal { get; set; }

    [JsonPropertyName("barcode")]
    public string? Barcode { get; set; }

    [JsonPropertyName("secret")]
    public string? Secret { get; set; }

    [JsonPropertyName("otpUrl")]
    public string? OtpUrl { get; set; }

    [JsonPropertyName("inputType")]
    public string? InputType { get; set; }

    [JsonPropertyName("isDownloading")]
    public bool IsDownloading { get; set; }

    [JsonPropertyName("isInformed")]
    public bool IsInformed { get; set; }

    [JsonPropertyName("updateLink")]
    public string? UpdateLink { get; set; }

    [JsonPropertyName("isUpgradableGnomeSoftware")]
    public bool IsUpgradableGnomeSoftware { get; set; }

    [JsonPropertyName("expirationDays")]
    public string? ExpirationDays { get; set; }
}
