using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Data signed with the user's certificate, proving the possession of its private key.
    /// </summary>
    public class SignedData
    {
        /// <summary>
        /// The signed payload, base64.
        /// </summary>
        [JsonPropertyName("data")]
        public string Data { get; set; }

        /// <summary>
        /// The signature, base64.
        /// </summary>
        [JsonPropertyName("signature")]
        public string Signature { get; set; }

        /// <summary>
        /// The certificate, base64 DER.
        /// </summary>
        [JsonPropertyName("certificate")]
        public string Certificate { get; set; }
    }
}
