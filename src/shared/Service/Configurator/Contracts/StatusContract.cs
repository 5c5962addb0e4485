using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Parameters of get-status; without ShowDetails the site details are shown.
/// </summary>
public class StatusContract
{
    [JsonPropertyName("showDetails")]
    public bool? ShowDetails { get; set; }
}
