using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Certificate login payload. LoginCertificateContractLogic reads only Thumbprint. CancelPin and
/// Refresh are false when omitted from the JSON.
/// </summary>
public class LoginCertificateContract : LoginContract
{
    /// <summary>
    /// Required if used perform the certificate login, thumbprint for the certificate to use.
    /// </summary>
    [JsonPropertyName("thumbprint")]
    public string? Thumbprint { get; set; }

    /// <summary>
    /// The PIN code that was used in this request.
    /// </summary>
    [JsonPropertyName("pin")]
    public string? Pin { get; set; }

    /// <summary>
    /// Tells the client to cancel the pin, regardless if the pin field is used or not.
    /// </summary>
    [JsonPropertyName("cancelPin")]
    public bool CancelPin { get; set; }

    /// <summary>
    /// True if the resource list should be refreshed completely.
    /// </summary>
    [JsonPropertyName("refresh")]
    public bool Refresh { get; set; }
}
