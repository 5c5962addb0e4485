using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Result of get-status.
/// </summary>
public class StatusResponseContract
{
    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("errors")]
    public List<string>? Errors { get; set; }

    [JsonPropertyName("siteDetails")]
    public List<SiteDetails>? SiteDetails { get; set; }

    [JsonPropertyName("extraInformation")]
    public List<string>? ExtraInformation { get; set; }
}
