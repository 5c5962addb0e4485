using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// User action reply that carries the MFA response, keyed by the inherited id.
/// </summary>
public class RespondMfaContract : UserActionContract
{
    /// <summary>
    /// User response to the required MFA challenge.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }
}
