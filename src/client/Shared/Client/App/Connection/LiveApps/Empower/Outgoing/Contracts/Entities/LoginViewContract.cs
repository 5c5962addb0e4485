using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class LoginViewContract
{
    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("certificateLogin")]
    public CertificateLoginContract? CertificateLogin { get; set; }

    [JsonPropertyName("externalProcessing")]
    public bool ExternalProcessing { get; set; }

    [JsonPropertyName("externalError")]
    public ErrorContract? ExternalError { get; set; }

    [JsonPropertyName("logoutMessage")]
    public string? LogoutMessage { get; set; }

    [JsonPropertyName("useStoredCredentials")]
    public bool UseStoredCredentials { get; set; }

    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("autoLoginOngoing")]
    public bool AutoLoginOngoing { get; set; }
}
