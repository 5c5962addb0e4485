/*
 * RADIUS challenge seed: it copies its RADIUS state, timeout and input type onto an OTP action
 * before asking the handler to show it, and it can put its challenge text into a message.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class RadiusChallenge : OtpSeedWithTimeout
    {
        public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";
    
        private string ResponseMessage { get; }

        public string State { get; }

        public string InputType { get; }

        public RadiusChallenge(string responseMessage, string state, int timeout, string inputType)
        {
            ResponseMessage = responseMessage;
            State = state;
            Timeout = timeout;
            InputType = inputType;
        }

        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.RadiusState = State;
            action.Timeout = Timeout;
            action.InputType = InputType;
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.InputType = InputType;
        }

        /// <summary>
        /// Returns null for a null message. If seed is not a RadiusChallenge or has no response
        /// text, the placeholder becomes empty. Line breaks become &lt;br/&gt;, and \r\n is handled
        /// first so it yields one tag: "a\r\nb" gives "a&lt;br/&gt;b".
        /// </summary>
        public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
        {
            return message?.Replace(RadiusMessagePlaceholder,
                (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
        }
    }
}
