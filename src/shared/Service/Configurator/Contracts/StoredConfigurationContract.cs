using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Result of get-config: the stored configuration without secrets.
/// </summary>
public class StoredConfigurationContract
{
    [JsonPropertyName("profileLink")]
    public string? ProfileLink { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    [JsonPropertyName("authenticationCertificateName")]
    public string? AuthenticationCertificateName { get; set; }

    [JsonPropertyName("localComputerCertificateName")]
    public string? LocalComputerCertificateName { get; set; }

    [JsonPropertyName("logLevel")]
    public string? LogLevel { get; set; }
}
