using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// View data of the setup view.
/// </summary>
public class SetupDataContract
{
    [JsonPropertyName("setup")]
    public SetupContract Setup { get; set; }
}
