/*
 * Onboarding step in which a FIDO2 authenticator answers the OTP challenge instead of a typed
 * code. The first input pass, when the FIDO2 handler is inactive or canceled, re-prompts and
 * starts the handler with the FIDO2 seed from LoginData. The handler's state changes then update
 * the stored action with PIN prompts and messages, record errors and, on success, perform the
 * onboarding login. Each of these ends in RequireProcessing, so the next ProcessAsync pass decides
 * the outcome. That pass goes back to Login with any recorded error or finishes with LoggingIn,
 * and then resets the FIDO2 handler. Auto login is never offered.
 */
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnboardingOtpFido2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Recorded by state-change or login failures and applied, then cleared, by the next
        /// HandleInputAsync pass that finishes.
        /// </summary>
        private ErrorMessage _backToLoginError;
        /// <summary>
        /// True while the onboarding login request runs. HandleInputAsync returns without finishing
        /// during that time.
        /// </summary>
        private bool _loginOngoing;
        /// <summary>
        /// Read by the state-change callback. CleanUp sets it to null, so callbacks arriving after
        /// Finish do nothing.
        /// </summary>
        private OnBoardingOtpAction _action;
        private readonly Fido2Handler _fido2Handler;

        public OnboardingOtpFido2LoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler, LoginData loginData) :
            base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            _fido2Handler = fido2Handler;
            _fido2Handler.Reset();
        }

        protected override bool CanAutoLogin(bool allowAutoLogin) => false;

        protected override void RemoveErrorMessages(OnBoardingOtpAction action) { }

        protected override void CleanUp(OnBoardingOtpAction action)
        {
            _fido2Handler.Cleanup();
            _action = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Log.Info("Cancelling on-boarding with FIDO2.");
            _fido2Handler.Cleanup();
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
            action.FIDO2 = true;

            // When IsNull is false the method returns here. Otherwise the action is marked not
            // supported and shows the unsupported-platform error.
            if (!_fido2Handler.IsNull())
                return;

            action.NotSupported = _fido2Handler.IsNull();
            action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2UnsupportedPlatform);
        }

        private void StartOtpTask(OnBoardingOtpAction action)
        {
            // Only a FIDO2Otp seed starts the handler. Any other seed leaves it inactive, so the
            // next input pass tries again.
            if (LoginData.OnBoardingOtpSeed is not FIDO2Otp otp)
                return;

            _action = action;
            // Removing the handler before adding it keeps a single subscription when a new attempt
            // starts after a cancel.
            _fido2Handler.OnStateChange -= HandleFido2StateChange;
            _fido2Handler.OnStateChange += HandleFido2StateChange;
            _fido2Handler.Initiate(otp);
        }

        private void HandleFido2StateChange()
        {
            var action = _action;
            if (action == null)
                return;

            // The PIN flag is cleared on every change and set again only for PinRequired.
            action.FIDO2PinRequired = false;

            switch (_fido2Handler.Status)
            {
                case Fido2Status.PinRequired:
                    action.FIDO2PinRequired = true;
                    action.ErrorMessage = null;
                    break;
                case Fido2Status.Error:
                    // The error text is stored but not shown here. It is applied when the next
                    // pass finishes.
                    _backToLoginError = new ErrorMessage(_fido2Handler.Error.Item1);
                    break;
                case Fido2Status.Success:
                    // Waits for the login call inside the callback. The login's finally block
                    // calls RequireProcessing.
                    LoginWithOtpAsync().GetAwaiter().GetResult();
                    break;
                case Fido2Status.WaitingForAuthenticator:
                    // To avoid 'Please answer FIDO2 challenge' message when user receives authenticator prompt.
                    if (!string.IsNullOrEmpty(_fido2Handler.Error.Item1))
                    {
                        action.ErrorMessage = new ErrorMessage(_fido2Handler.Error.Item1);
                    }
                    break;
                case Fido2Status.Inactive:
                    break;
            }

            // Every state change re-prompts so the UI shows the updated PIN flag and message.
            RequestNewInput(action);
        }

        private async Task LoginWithOtpAsync()
        {
            _loginOngoing = true;

            try
            {
                // With no result the API call is skipped, but RequireProcessing still runs in
                // finally.
                if (_fido2Handler.Result != null)
                {
                    await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, _fido2Handler.Result,
                        _fido2Handler.IsCanceled);
                }
            }
            catch (NoEntitlementException)
            {
                _backToLoginError = new ErrorMessage(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException e)
            {
                _backToLoginError = new ErrorMessage(e.Message);
            }
            catch (Components.Controller.Exceptions.OnBoardingLoginException)
            {
                _backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingLoginFailed);
            }
            finally
            {
                _loginOngoing = false;
                // Always resolves with NeedsProcessing, whether login succeeded or recorded an
                // error. HandleInputAsync judges the outcome on the next pass.
                RequireProcessing();
            }
        }

        private void GoBackToLogin(ErrorMessage error) => Finish(new LoginHandlerResult(LoginState.Login, error));

        protected override Task HandleInputAsync(OnBoardingOtpAction action)
        {
            // The PIN is handed over on every pass, including null after a previous attempt
            // cleared it.
            _fido2Handler.Pin = action.Fido2Pin;

            if (_fido2Handler.IsNull())
                return Task.CompletedTask;

            // An inactive or canceled handler means a new attempt, so the method re-prompts and
            // starts the FIDO2 challenge.
            if (_fido2Handler.Status == Fido2Status.Inactive || _fido2Handler.IsCanceled())
            {
                RequestNewInput(action);
                StartOtpTask(action);

                return Task.CompletedTask;
            }

            // While the authenticator or the login is still busy, nothing finishes and the task
            // stays pending until a later RequireProcessing.
            if (_fido2Handler.IsActive() || _loginOngoing)
                return Task.CompletedTask;

            // Order of outcomes: a recorded error first, then a non-success status with its
            // message or the internal-error fallback, then LoggingIn.
            if (_backToLoginError != null)
            {
                GoBackToLogin(_backToLoginError);
            }
            else if (_fido2Handler.Status != Fido2Status.Success)
            {
                GoBackToLogin(new ErrorMessage(_fido2Handler.Error.Item1 ?? DisplayMessages.FIDO2InternalError));
            }
            else
            {
                try
                {
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException e)
                {
                    GoBackToLogin(e.ErrorMessage);
                }
            }

            // After any finish, the FIDO2 state, error and PIN are reset so a later attempt starts
            // clean.
            _fido2Handler.Reset();
            _backToLoginError = null;
            action.Fido2Pin = null;
            return Task.CompletedTask;
        }
    }
}
