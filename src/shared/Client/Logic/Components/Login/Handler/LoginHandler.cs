/*
 * Runs one login step by driving a single reusable action through the action center and reporting
 * the outcome through a task completion source. StartAsync fills in default data, subscribes to
 * the action's input and cancel events, asks for input and returns the pending task. User input
 * resolves that task with NeedsProcessing. ProcessAsync then installs a fresh completion source
 * and lets the subclass handle the input. That second task resolves when the subclass calls
 * Finish, which unsubscribes, cleans up, removes the request and sets the final state, or when it
 * calls RequireProcessing again. AutoLoginAsync runs the same input handling without a user
 * prompt, guarded by the AutoLoginOngoing flag.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler {
    public abstract class LoginHandler<T> : ILoginHandler
        where T : class, ILoginAction, new() {
        protected readonly IActionCenter ActionCenter;
        /// <summary>
        /// Created once in the constructor, which the new() constraint allows, and reused by every
        /// start, process and auto-login pass.
        /// </summary>
        private readonly T _consumerLoginAction;

        /// <summary>
        /// A completion source resolves only once, so later TrySetResult calls are ignored until
        /// ProcessAsync replaces it.
        /// </summary>
        private TaskCompletionSource<LoginHandlerResult> _taskSource;

        protected LoginHandler(IActionCenter actionCenter) {
            ActionCenter = actionCenter;
            _consumerLoginAction = new T();
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();
        }

        /// <summary>
        /// While set, RequestNewInput drops calls that do not pass allowAutoLogin, so subclass code
        /// cannot prompt the user during an auto login.
        /// </summary>
        protected bool AutoLoginOngoing;

        /// <summary>
        /// Returns Completed as false with a null state when auto login is not allowed. It returns
        /// true only when the handler resolved its task with a state other than NeedsProcessing.
        /// </summary>
        public async Task<(bool Completed, LoginHandlerResult OutputState)> AutoLoginAsync(bool allowAutoLogin) {
            LoginHandlerResult nextState = null;
            if (!CanAutoLogin(allowAutoLogin)) {
                Log.Debug("Autologin not possible");

                return (false, nextState);
            }

            AutoLoginOngoing = true;
            DefaultActionData(_consumerLoginAction);
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);

            RequestNewInput(_consumerLoginAction, true);
            await HandleInputAsync(_consumerLoginAction);

            AutoLoginOngoing = false;
            _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

            // If HandleInputAsync neither finished nor required processing, awaiting would hang.
            // Instead the method reports Login with the action's current error message.
            if (!_taskSource.Task.IsCompleted) {
                Log.Debug("Task could not complete on autologin");
                nextState = new LoginHandlerResult(LoginState.Login, _consumerLoginAction.ErrorMessage);

                return (false, nextState);
            }

            try {
                nextState = await _taskSource.Task;
                Log.Debug($"Task completed on autologin with next state '{nextState}'");
                return (nextState.LoginState != LoginState.NeedsProcessing, nextState);
            } catch (TaskCanceledException) {
                return (false, nextState);
            }
        }

        public Task<LoginHandlerResult> StartAsync() {
            DefaultActionData(_consumerLoginAction);
            // These handlers stay subscribed until Finish removes them.
            _consumerLoginAction.OnUserInput += HandleLoginActionInput;
            _consumerLoginAction.OnCancel += HandleLoginActionCancel;

            RequestNewInput(_consumerLoginAction);
            // Cleared only after the request was issued, so the logout error set by the overload
            // goes out with this request only.
            _consumerLoginAction.LogoutErrorMessage = null;
            return _taskSource.Task;
        }

        public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null) {
            Log.Info($"User input required for '{GetType().Name}'.");
            _consumerLoginAction.ErrorMessage = errorMessage;
            _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
            return StartAsync();
        }

        public async Task<LoginHandlerResult> ProcessAsync() {
            RemoveErrorMessagesInternal(_consumerLoginAction);

            // The previous source already holds NeedsProcessing, so a new one is needed for the
            // real outcome of this pass.
            _taskSource = new TaskCompletionSource<LoginHandlerResult>();

            await HandleInputAsync(_consumerLoginAction);

            return await _taskSource.Task;
        }

        private void HandleLoginActionInput() {
            // A go-to-login request finishes at once with Login and skips processing.
            if (_consumerLoginAction.GoToLogin) {
                Finish(LoginState.Login);

                return;
            }

            Log.Debug("Process new action data");
            // Re-requests with allowAutoLogin true, so the action is marked Authenticating while
            // processing runs.
            RequestNewInput(_consumerLoginAction, true);

            RequireProcessing();
        }

        protected void RequireProcessing() {
            _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
        }

        private void HandleLoginActionCancel() {
            Log.Debug("Process cancel for action");
            RequestNewInput(_consumerLoginAction, true);
            HandleCancel(_consumerLoginAction);
        }

        /// <summary>
        /// If the task is already resolved, Setup is ignored, but cleanup and request removal still
        /// run.
        /// </summary>
        public virtual void Dispose() {
            Finish(LoginState.Setup);
        }

        protected void Finish(LoginState state) {
            Finish(new LoginHandlerResult(state));
        }

        protected void Finish(LoginHandlerResult result) {
            Log.Debug($"Finish handler with new state '{result.LoginState}'");

            // must do this on dispose because we don't remove the last action,
            // we let the ui component (actioncenter) do the cleanup (stream dispose) and next in chain will request
            // new input
            _consumerLoginAction.OnUserInput -= HandleLoginActionInput;
            _consumerLoginAction.OnCancel -= HandleLoginActionCancel;

            CleanUp(_consumerLoginAction);
            // remove it so streams can close
            ActionCenter.RemoveRequest(_consumerLoginAction);

            // The result is set last, so code awaiting the task resumes only after unsubscribing,
            // cleanup and request removal are done.
            _taskSource.TrySetResult(result);
        }

        protected virtual void CleanUp(T action) { }

        protected void RequestNewInput(T action, bool allowAutoLogin = false) {
            if (AutoLoginOngoing && !allowAutoLogin) {
                Log.Debug("No action data requested because autostart is ongoing");
                return;
            }

            Log.Debug($"Request new data for action '{action.PrintClassName()}'");

            // Authenticating mirrors allowAutoLogin. It is true for requests made during
            // processing or auto login and false for plain prompts.
            action.Authenticating = allowAutoLogin;
            ActionCenter.RequestNewInput(action);
        }

        protected abstract bool CanAutoLogin(bool allowAutoLogin);
        protected abstract Task HandleInputAsync(T action);
        protected abstract void HandleCancel(T action);
        protected abstract void DefaultActionData(T action);
        protected abstract void RemoveErrorMessages(T action);

        /// <summary>
        /// The base always clears the main error message. Subclasses clear only their own extra
        /// fields.
        /// </summary>
        private void RemoveErrorMessagesInternal(T action) {
            action.ErrorMessage = null;
            RemoveErrorMessages(action);
        }
    }
}
