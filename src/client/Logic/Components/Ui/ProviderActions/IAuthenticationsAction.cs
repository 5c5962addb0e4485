/*
 * Login action that also exposes a read-only RememberMe flag.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IAuthenticationsAction: ILoginAction
    {
        bool RememberMe { get; }
    }
}
