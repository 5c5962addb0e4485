/*
 * Payload answering a reason prompt, pairing the inherited user action id with the reason text
 * that was entered.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
public class RespondReasonContract : UserActionContract
{
    /// <summary>
    /// The entered reason.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
