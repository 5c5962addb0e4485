/*
 * Payload answering a credentials prompt: the inherited id names the user action and the password
 * carries the entered value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
public class RespondCredentialsContract : UserActionContract
{
    /// <summary>
    /// The entered password.
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }
}
