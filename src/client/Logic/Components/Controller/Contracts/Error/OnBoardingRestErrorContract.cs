using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Body of the 412 response of the authentication: on-boarding of this device requires an OTP, or failed.
    /// </summary>
    public class OnBoardingRestErrorContract : RestErrorContract
    {
        [JsonPropertyName("otpRequired")]
        public bool OtpRequired { get; set; }

        [JsonPropertyName("otpMessage")]
        public string? OtpMessage { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }
    }
}
