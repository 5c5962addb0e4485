/*
 * Base for OTP seeds that carry a timeout; the subclasses here set Timeout in their constructors
 * and copy it onto the OTP action.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public abstract class OtpSeedWithTimeout : IOtpSeed
    {
        public int Timeout { get; protected set; }

        public abstract void InitializeAction(OtpAction action, OtpRemedyHandler handler);

        public abstract void DefaultActionData(OnBoardingOtpAction action);
    }
}
