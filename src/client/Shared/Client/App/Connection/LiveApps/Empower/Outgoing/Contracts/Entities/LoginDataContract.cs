using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// View data of the login view.
/// </summary>
public class LoginDataContract
{
    [JsonPropertyName("setup")]
    public SetupContract Setup { get; set; }

    [JsonPropertyName("loginView")]
    public LoginViewContract LoginView { get; set; }

    [JsonPropertyName("mfa")]
    public MfaContract Mfa { get; set; }
}
