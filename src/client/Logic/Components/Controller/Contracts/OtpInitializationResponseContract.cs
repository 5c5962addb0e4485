using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class OtpInitializationResponseContract
    {
        /// <summary>
        /// "Secret", "RadiusChallenge", "Push", "Fido2"; anything else (e.g. "AlreadySeeded") means no new seed.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("secret")]
        public string? Secret { get; set; }

        /// <summary>
        /// Base64 image.
        /// </summary>
        [JsonPropertyName("barcode")]
        public string? Barcode { get; set; }

        [JsonPropertyName("otpAuthUrl")]
        public string? OtpAuthUrl { get; set; }

        [JsonPropertyName("inputType")]
        public string? InputType { get; set; }

        [JsonPropertyName("responseMessage")]
        public string? ResponseMessage { get; set; }

        [JsonPropertyName("state")]
        public string? State { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        [JsonPropertyName("timeout")]
        public int Timeout { get; set; }

        [JsonPropertyName("sendPassword")]
        public bool SendPassword { get; set; }

        [JsonPropertyName("challenge")]
        public string? Challenge { get; set; }

        [JsonPropertyName("isRegistrationFlow")]
        public bool IsRegistrationFlow { get; set; }
    }
}
