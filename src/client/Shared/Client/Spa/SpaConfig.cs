using System.Text.Json.Serialization;

namespace Shared.Client.Spa;

/// <summary>
/// Single packet authorization (SPA) key sent before the TLS connection is opened.
/// </summary>
public class SpaConfig
{
    /// <summary>
    /// Name of the SPA key that the native library carries itself.
    /// </summary>
    private const string BuiltInName = "builtin";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("key")]
    public string? Key { get; set; }

    /// <summary>
    /// The SPA configuration used when the profile brings none: the built-in key, no key material of its own.
    /// </summary>
    public static SpaConfig BuiltIn() => new() { Name = BuiltInName };
}
