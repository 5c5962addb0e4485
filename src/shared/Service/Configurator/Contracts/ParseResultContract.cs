using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Outcome of one configuration field of send-config.
/// </summary>
public class ParseResultContract
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("response")]
    public string Response { get; set; }
}
