/*
 * JSON shape of an existing profile entry, carrying its name under the key name.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

public class ExistingProfileResultContract {
    /// <summary>
    /// Profile name.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
