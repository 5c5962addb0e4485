using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthorizationRequestContract
    {
        /// <summary>
        /// The device claims, as an unsigned JWT.
        /// </summary>
        [JsonPropertyName("untrustedClaimsToken")]
        public string? UntrustedClaimsToken { get; set; }
    }
}
