/*
 * Serializable app settings section of the set-model contract; each property is written under the
 * camel-case JSON name on its attribute. It is filled in CreateAppModel from the live app settings
 * and the setup profiles.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class AppSettingsDataContract
{
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }

    [JsonPropertyName("keepCredentials")]
    public bool KeepCredentials { get; set; }

    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }

    [JsonPropertyName("clientType")]
    public string ClientType { get; set; }

    [JsonPropertyName("isMultiUser")]
    public bool IsMultiUser { get; set; }

    [JsonPropertyName("profiles")]
    public List<ProfileMetaDataContract> Profiles { get; set; }

    /// <summary>
    /// Holds the selected profile's extracted id, or null when no profile is selected.
    /// </summary>
    [JsonPropertyName("selectedProfile")]
    public string? SelectedProfile { get; set; }
    
    /// <summary>
    /// Holds the last profile switch status and its timestamp.
    /// </summary>
    [JsonPropertyName("lastProfileSwitch")]
    public SwitchingProfileInformationContract? LastProfileSwitch { get; set; }
}
