using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Result of send-config.
/// </summary>
public class ConfigurationResponseContract
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("results")]
    public List<ParseResultContract> Results { get; set; }
}
