using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class OtpInitializationRequestContract
    {
        [JsonPropertyName("providerId")]
        public Guid ProviderId { get; set; }

        /// <summary>
        /// The user's password, for OTP providers that need it (e.g. RADIUS).
        /// </summary>
        [JsonPropertyName("userPassword")]
        public string? UserPassword { get; set; }
    }
}
