using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// SPA settings of a gateway site, with the SPA mode the native library uses ("none" or "udp-tcp").
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public SpaConfigWithMode()
    {
    }

    public SpaConfigWithMode(SpaConfig spa, string mode)
    {
        Name = spa?.Name;
        Key = spa?.Key;
        Mode = mode;
    }

    [JsonPropertyName("mode")]
    public string Mode { get; set; }
}
