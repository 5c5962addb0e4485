using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthenticationResponseContract
    {
        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }

        [JsonPropertyName("onBoardingCookie")]
        public string? OnBoardingCookie { get; set; }

        [JsonPropertyName("passwordWarning")]
        public PasswordWarningContract? PasswordWarning { get; set; }

        [JsonPropertyName("onDemandClaims")]
        public List<OnDemandClaimContract>? OnDemandClaims { get; set; }

        [JsonPropertyName("deviceScripts")]
        public List<DeviceScriptChecksumContract>? DeviceScripts { get; set; }

        [JsonPropertyName("inactivityTimeoutMinutes")]
        public int InactivityTimeoutMinutes { get; set; }

        [JsonPropertyName("networkInactivityTimeoutEnabled")]
        public bool NetworkInactivityTimeoutEnabled { get; set; }
    }
}
