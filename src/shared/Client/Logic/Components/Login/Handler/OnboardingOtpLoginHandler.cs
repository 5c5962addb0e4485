/*
 * Onboarding step in which the user types an OTP. DefaultActionData builds the prompt, replacing
 * the RADIUS placeholder from the seed when a custom message exists, and lets the seed add its own
 * fields. HandleInputAsync sends the code and finishes with LoggingIn on success. Error messages
 * from a wrong code and RADIUS reinitialization keep the user on this step with messages.
 * Onboarding, precondition and entitlement failures return to Login with a fixed message. Cancel
 * returns to Login without an error, and auto login is never offered.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler {
    public class OnboardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction> {
        public OnboardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            ControllerLoginApi controllerLoginApi, LoginData loginData) :
            base(actionCenter, appSettings, controllerLoginApi, loginData) { }

        protected override bool CanAutoLogin(bool allowAutoLogin) => false;

        protected override void RemoveErrorMessages(OnBoardingOtpAction action) {
            action.ExtraErrorMessage = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action) {
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action) {
            var message = DisplayMessages.DefaultOnBoardingOtpMessage;

            if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage)) {
                message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage,
                    LoginData.OnBoardingOtpSeed);
            }

            action.Message = message;

            // A null seed leaves the action with only its message.
            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        }

        protected override async Task HandleInputAsync(OnBoardingOtpAction action) {
            // A missing code is sent as an empty string.
            action.Otp ??= "";

            try {
                // The cancellation callback always returns false, so this login is never treated
                // as canceled.
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, action.Otp, () => false);

                // An ErrorMessageException thrown while finishing is caught here, so it returns to
                // Login instead of reaching the outer catch, which would re-prompt.
                try {
                    Finish(LoginState.LoggingIn);
                } catch (ErrorMessageException e) {
                    GoBackToLogin(e.ErrorMessage);
                }
            } catch (ErrorMessageException e) {
                action.ErrorMessage = e.ErrorMessage;
                action.ExtraErrorMessage = e.ExtraErrorMessage;
                RequestNewInput(action);
            } catch (OnBoardingLoginException) {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingLoginFailed));
            } catch (HttpPreconditionFailedException) {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            } catch (RadiusReinitializeException e) {
                // RADIUS asks for a fresh code. The message is replaced and a new seed is created.
                // If that creation throws, the previous seed stays in place.
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);

                try {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                } catch (ErrorMessageException) { }

                RequestNewInput(action);
            } catch (NoEntitlementException) {
                GoBackToLogin(new ErrorMessage(DisplayMessages.NoEntitlementToken));
            }
        }

        private void GoBackToLogin(ErrorMessage error) => Finish(new LoginHandlerResult(LoginState.Login, error));
    }
}
