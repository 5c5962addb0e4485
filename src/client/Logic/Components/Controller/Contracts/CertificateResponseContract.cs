using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A certificate from the controller: its CA (base64 DER) or a signed VPN client certificate (PEM).
    /// </summary>
    public class CertificateResponseContract
    {
        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }
    }
}
