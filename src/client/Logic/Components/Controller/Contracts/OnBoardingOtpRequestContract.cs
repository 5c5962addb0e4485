using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Login at the controller with the OTP that on-boards this device.
    /// </summary>
    public class OnBoardingOtpRequestContract : AuthenticationRequestContract
    {
        [JsonPropertyName("otp")]
        public string Otp { get; set; }

        /// <summary>
        /// The state of a RADIUS challenge, if the OTP answers one.
        /// </summary>
        [JsonPropertyName("state")]
        public string? State { get; set; }
    }
}
