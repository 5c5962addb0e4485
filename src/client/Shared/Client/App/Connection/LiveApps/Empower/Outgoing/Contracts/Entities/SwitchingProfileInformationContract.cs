using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class SwitchingProfileInformationContract
{
    [JsonPropertyName("switchingStatus")]
    public ProfileSwitching SwitchingStatus { get; set; }

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }
}
