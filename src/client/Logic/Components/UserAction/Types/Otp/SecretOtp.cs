/*
 * Seed holding a shared secret, a barcode and an otpauth URL: it copies them, together with the
 * input type, onto a regular or an on-boarding OTP action.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public class SecretOtp : IOtpSeed
    {
        public SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType)
        {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
            InputType = inputType;
        }

        private string Secret { get; }

        private string Barcode { get; }

        private string OtpAuthUrl { get; }

        private string InputType { get; }
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.Secret = Secret;
            action.Barcode = Barcode;
            action.OtpUrl = OtpAuthUrl;
            action.InputType = InputType;
        }

        /// <summary>
        /// With a null or empty Secret nothing is copied, not even InputType, so the on-boarding
        /// action keeps its existing values. The URL goes into OtpAuthUrl here, not OtpUrl.
        /// </summary>
        public void DefaultActionData(OnBoardingOtpAction action)
        {
            if (!string.IsNullOrEmpty(Secret))
            {
                action.Secret = Secret;
                action.Barcode = Barcode;
                action.OtpAuthUrl = OtpAuthUrl;
                action.InputType = InputType;
            }
        }
    }
}
