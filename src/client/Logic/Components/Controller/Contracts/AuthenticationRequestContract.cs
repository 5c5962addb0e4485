using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Login at the controller; which of the secrets is set depends on the type of the identity provider.
    /// </summary>
    public class AuthenticationRequestContract
    {
        [JsonPropertyName("providerName")]
        public string ProviderName { get; set; }

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }

        [JsonPropertyName("platform")]
        public string Platform { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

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

        [JsonPropertyName("onBoardingCookie")]
        public string? OnBoardingCookie { get; set; }
    }
}
