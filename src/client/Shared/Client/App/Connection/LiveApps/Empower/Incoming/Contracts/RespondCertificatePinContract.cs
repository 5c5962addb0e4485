using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// User action reply that carries the entered PIN, keyed by the inherited id.
/// </summary>
public class RespondCertificatePinContract : UserActionContract {
    /// <summary>
    /// The entered certificate pin.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }

}
