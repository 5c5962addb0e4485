/*
 * Disposable asynchronous login driver. AutoLoginAsync returns a tuple that pairs a completion
 * flag with a LoginHandlerResult, and StartAsync can also take error messages, with the logout
 * message defaulting to null.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public interface ILoginHandler : IDisposable
    {
        Task<(bool Completed, LoginHandlerResult OutputState)> AutoLoginAsync(bool allowAutoLogin);
        Task<LoginHandlerResult> StartAsync();
        Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
        Task<LoginHandlerResult> ProcessAsync();
    }
}
