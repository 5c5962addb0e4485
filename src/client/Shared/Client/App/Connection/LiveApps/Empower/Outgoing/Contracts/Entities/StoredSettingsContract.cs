using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class StoredSettingsContract
{
    [JsonPropertyName("secureStorage")]
    public string? SecureStorage { get; set; }
}
