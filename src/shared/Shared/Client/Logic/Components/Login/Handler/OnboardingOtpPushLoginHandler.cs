/*
 * Runs OTP on-boarding by push. Setting up the action's default data starts a background call to
 * the login API with method "push". That call checks a shared Canceled flag to know when to stop.
 * When the call ends without being cancelled, whether it succeeded or failed, it sets HasResult
 * and asks for processing, so HandleInputAsync runs again. HandleInputAsync keeps asking for input
 * until the result arrives, then waits on the task and turns known exceptions into screen errors
 * or a return to login.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

public class OnboardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
{
    /// <summary>
    /// Holds the push request in flight; it is null once the result is handled, after a cancel, or
    /// after clean-up.
    /// </summary>
    private PushOtpTask? _pushTask;

    public OnboardingOtpPushLoginHandler(IActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi, LoginData loginData) 
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Push on-boarding needs the user's approval on each attempt, so auto-login is always
        // refused.
        return false;
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
    }

    protected override void CleanUp(OnBoardingOtpAction action)
    {
        if (_pushTask != null)
        {
            // The login call reads this flag through its lambda, and the task's finally block
            // reads it too, so a late finish does not trigger processing.
            _pushTask.Canceled = true;
        }

        _pushTask = null;
    }

    protected override void HandleCancel(OnBoardingOtpAction action)
    {
        Log.Info("Cancelling on-boarding with Push.");
        if(_pushTask != null)
        {
            _pushTask.Canceled = true;
            _pushTask = null;
            action.WaitingPush = false;

            RequestNewInput(action);
        }
        LoginApi.CleanUp();
        Finish(LoginState.Login);
    }

    protected override void DefaultActionData(OnBoardingOtpAction action)
    {
        // The RADIUS placeholder is removed from the server message; if there is no message, the
        // default push text is shown.
        action.Message = LoginData.OnBoardingOtpMessage?.Replace(RadiusChallenge.RadiusMessagePlaceholder, string.Empty)
             ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
        action.Push = true;
        action.WaitingPush = true;
   
        StartOtpTask();
    }

    private void StartOtpTask()
    {
        // The closure captures this local, so it always updates its own task even if _pushTask is
        // later replaced or cleared.
        var pushTask = new PushOtpTask();
        pushTask.Task = Task.Run(async () =>
        {
            try
            {
                await LoginApi.LoginWithOnBoardingOtpAsync(LoginData, "push", () => pushTask.Canceled);
            }
            finally
            {
                // This runs in finally, so a failed call also counts as a result; its exception
                // stays in the Task and comes back out at Wait().
                if (!pushTask.Canceled)
                {
                    pushTask.HasResult = true;
                    RequireProcessing();
                }
            }
        });
        
        _pushTask = pushTask;
    }

    protected override Task HandleInputAsync(OnBoardingOtpAction action)
    {
        // No request is running, for example after an error sent the user back to input, so a new
        // push is started.
        if (_pushTask == null)
        {
            StartOtpTask();
            action.WaitingPush = true;
            RequestNewInput(action);
            return Task.CompletedTask;
        }

        // Push callback not arrived yet
        if (_pushTask != null && _pushTask.HasResult == false)
        {
            RequestNewInput(action);
            return Task.CompletedTask;
        }

        action.WaitingPush = false;
        try
        {
            // Wait() wraps any exception from the login call in an AggregateException.
            _pushTask.Task.Wait();

            try
            {
                Finish(LoginState.LoggingIn);
            }
            catch (ErrorMessageException msgError)
            {
                GoBackToLogin(msgError.ErrorMessage);
            }
        }
        catch (AggregateException agg)
        {
            // Handle rethrows any exception for which the predicate returns false, so unknown
            // errors escape to the caller.
            agg.Handle(ex =>
            {
                if (ex is ErrorMessageException errorMessage)
                {
                    // An ErrorMessageException keeps the user on this screen with the message; the
                    // other known exceptions below go back to login.
                    action.ErrorMessage = errorMessage.ErrorMessage;
                    action.ExtraErrorMessage = errorMessage.ExtraErrorMessage;
                    RequestNewInput(action);
                    return true;
                }

                if (ex is Http.Exceptions.HttpPreconditionFailedException)
                {
                    GoBackToLogin(new(DisplayMessages.OnBoardingFailedError));
                    return true;
                }

                if (ex is Controller.Exceptions.OnBoardingLoginException)
                {
                    GoBackToLogin(new(DisplayMessages.OnBoardingLoginFailed));
                    return true;
                }

                if (ex is NoEntitlementException)
                {
                    GoBackToLogin(new(DisplayMessages.NoEntitlementToken));
                    return true;
                }

                return false;
            });
        }

        // Cleared so that the next input starts a new push request.
        _pushTask = null;
        return Task.CompletedTask;
    }

    private void GoBackToLogin(Ui.Types.ErrorMessage? error)
    {
        LoginApi.CleanUp();
        Finish(new LoginHandlerResult(LoginState.Login, error));
    }
}
