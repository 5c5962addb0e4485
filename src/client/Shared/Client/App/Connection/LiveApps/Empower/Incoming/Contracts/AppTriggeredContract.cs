using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Payload naming a triggered live app. Id is null when absent.
/// </summary>
public class AppTriggeredContract {
    /// <summary>
    /// The triggered app id.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
