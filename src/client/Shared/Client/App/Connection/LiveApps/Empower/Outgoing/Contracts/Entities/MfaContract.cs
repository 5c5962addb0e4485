using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class MfaContract
{
    [JsonPropertyName("otpMessage")]
    public string? OtpMessage { get; set; }

    [JsonPropertyName("otpBarcode")]
    public string? OtpBarcode { get; set; }

    [JsonPropertyName("otpSecret")]
    public string? OtpSecret { get; set; }

    [JsonPropertyName("otpAuthUrl")]
    public string? OtpAuthUrl { get; set; }

    [JsonPropertyName("inputType")]
    public string? InputType { get; set; }

    [JsonPropertyName("notSupported")]
    public bool NotSupported { get; set; }
}
