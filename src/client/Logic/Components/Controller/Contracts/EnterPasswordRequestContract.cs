using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class EnterPasswordRequestContract
    {
        [JsonPropertyName("providerId")]
        public Guid ProviderId { get; set; }

        [JsonPropertyName("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonPropertyName("password")]
        public string? Password { get; set; }

        [JsonPropertyName("samlResponse")]
        public string? SamlResponse { get; set; }

        [JsonPropertyName("idToken")]
        public string? IdToken { get; set; }

        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("signedData")]
        public SignedData? SignedData { get; set; }
    }
}
