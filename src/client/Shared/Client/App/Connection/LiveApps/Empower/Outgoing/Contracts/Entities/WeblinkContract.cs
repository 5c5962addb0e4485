using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Parameters of the webLink and samlLink notifications.
/// </summary>
public class WeblinkContract
{
    [JsonPropertyName("url")]
    public string Url { get; set; }
}
