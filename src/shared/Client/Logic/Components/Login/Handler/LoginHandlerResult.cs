/*
 * Immutable pair of the next login state and an optional error message, used to resolve a login
 * handler's task.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler {
    public class LoginHandlerResult {
        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null) {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }

        public LoginState LoginState { get; }
        public ErrorMessage ErrorMessage { get; }
    }
}
