using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Credentials login payload. RememberMe and UseStoredCredentials read as false when absent.
/// Username and Password stay null.
/// </summary>
public class LoginCredentialsContract : LoginContract
{
    /// <summary>
    /// Username of the certificate to login with.
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// Password of the certificate to login with.
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>
    /// Client should ask for user's permission to store the login information.
    /// </summary>
    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    /// <summary>
    /// Client should use the stored password if available.
    /// </summary>
    [JsonPropertyName("useStoredCredentials")]
    public bool UseStoredCredentials { get; set; }

}
