using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// Parameters of the setModel notification: the whole model the UI shows.
/// </summary>
public class SetModelContract
{
    [JsonPropertyName("view")]
    public string View { get; set; }

    [JsonPropertyName("appSettings")]
    public AppSettingsDataContract AppSettings { get; set; }

    [JsonPropertyName("controllerSettings")]
    public UiControllerSettingsContract? ControllerSettings { get; set; }

    [JsonPropertyName("helpUrl")]
    public string? HelpUrl { get; set; }

    [JsonPropertyName("sessionDetails")]
    public SessionDetailsContract SessionDetails { get; set; }

    [JsonPropertyName("viewData")]
    public object ViewData { get; set; }
}
