using System;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// SAML login payload. LiveAppInstance stays null when the field is missing or null. A malformed
/// Guid string fails deserialization with a JsonException.
/// </summary>
public class LoginSamlContract : LoginContract
{
    /// <summary>
    /// Username to login with for the identity provider.
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// If automatically selecting an existing provider during the login((switch-user)).
    /// </summary>
    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    /// <summary>
    /// Change user by removing old session first.
    /// </summary>
    [JsonPropertyName("switchUser")]
    public bool SwitchUser { get; set; }

    /// <summary>
    /// Reference to a running live app instance or package entries.
    /// </summary>
    [JsonPropertyName("liveAppInstance")]
    public Guid? LiveAppInstance { get; set; }

}
