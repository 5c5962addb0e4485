/*
 * OTP seed with no seed data: it only passes its input type to an OTP action, and for a regular
 * action then asks the handler to show it.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class NoSeed : IOtpSeed
    {
        public NoSeed(string inputType)
        {
            InputType = inputType;
        }

        private string InputType { get; }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.InputType = InputType;
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
            action.InputType = InputType;
        }
    }
}
