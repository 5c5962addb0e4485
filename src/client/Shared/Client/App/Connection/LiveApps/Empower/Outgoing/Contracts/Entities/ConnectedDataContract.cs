using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// View data of the connecting and connected views.
/// </summary>
public class ConnectedDataContract
{
    [JsonPropertyName("sites")]
    public List<SitesDataContract> Sites { get; set; }

    [JsonPropertyName("userActions")]
    public List<UserActionDataContract> UserActions { get; set; }

    [JsonPropertyName("appShortcuts")]
    public List<AppShortcutContract>? AppShortcuts { get; set; }

    [JsonPropertyName("setup")]
    public SetupContract Setup { get; set; }
}
