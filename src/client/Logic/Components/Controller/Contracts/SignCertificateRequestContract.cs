using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class SignCertificateRequestContract
    {
        /// <summary>
        /// PEM, SubjectPublicKeyInfo.
        /// </summary>
        [JsonPropertyName("publicKey")]
        public string PublicKey { get; set; }
    }
}
