using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public interface ILoginHandler : IDisposable
    {
        Task<(bool, LoginHandlerResult)> AutoLoginAsync(bool allowAutoLogin);
        Task<LoginHandlerResult> StartAsync();
        Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
        Task<LoginHandlerResult> ProcessAsync();
    }
}
