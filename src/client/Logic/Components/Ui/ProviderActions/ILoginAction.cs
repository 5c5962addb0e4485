/*
 * IAction extended for login: a settable Authenticating flag, a GoToLogin flag, two handlers that
 * take a configurator manager, and submission with links.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface ILoginAction : IAction
    {
        bool Authenticating { get; set; }

        bool GoToLogin { get; }

        void PlapResponse(IConfiguratorManager configurationManager);

        void ServiceResponse(IConfiguratorManager configurationManager);

        void SubmitWithLinks(bool goToLogin = false);
    }
}
