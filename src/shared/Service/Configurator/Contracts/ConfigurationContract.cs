using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Parameters of send-config; absent fields are left unchanged.
/// </summary>
public class ConfigurationContract
{
    [JsonPropertyName("profileLink")]
    public string? ProfileLink { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("password")]
    public string? Password { get; set; }

    [JsonPropertyName("authenticationCertificatePath")]
    public string? AuthenticationCertificatePath { get; set; }

    [JsonPropertyName("authenticationCertificatePassword")]
    public string? AuthenticationCertificatePassword { get; set; }

    [JsonPropertyName("localComputerCertificateName")]
    public string? LocalComputerCertificateName { get; set; }

    [JsonPropertyName("logLevel")]
    public string? LogLevel { get; set; }
}
