using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Base for replies to a pending user action. Id selects which pending action to act on.
/// </summary>
public class UserActionContract {
    /// <summary>
    /// user action id
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
