using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// This contract does not derive from LoginContract, so it cannot be used with
/// EmpowerLoginActionContractLogic.
/// </summary>
public class LoginMfaCodeContract {
    /// <summary>
    /// A response from the user to an MFA-CODE action.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }

}
