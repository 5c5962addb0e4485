using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class ProfileMetaDataContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("state")]
    public SessionState State { get; set; }

    [JsonPropertyName("server")]
    public string Server { get; set; }

    [JsonPropertyName("idp")]
    public string Idp { get; set; }

    [JsonPropertyName("configuredByAdmin")]
    public bool ConfiguredByAdmin { get; set; }

    [JsonPropertyName("profilesInGroup")]
    public List<ProfileGroupInformation>? ProfilesInGroup { get; set; }
}
