using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class SetupContract
{
    [JsonPropertyName("loading")]
    public bool Loading { get; set; }

    [JsonPropertyName("userApproval")]
    public bool UserApproval { get; set; }

    [JsonPropertyName("errorMessage")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("selectedProfile")]
    public ProfileMetaDataContract? SelectedProfile { get; set; }

    [JsonPropertyName("profileSelectionOngoing")]
    public bool ProfileSelectionOngoing { get; set; }
}
