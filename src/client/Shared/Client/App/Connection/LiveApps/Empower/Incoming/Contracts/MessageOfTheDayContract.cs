using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Inherits the user action id. HideMessage is false when omitted.
/// </summary>
public class MessageOfTheDayContract : UserActionContract
{
    /// <summary>
    /// If the motd should be hidden from automatic future invoking of the MOTD.
    /// </summary>
    [JsonPropertyName("hideMessage")]
    public bool HideMessage { get; set; }
}
