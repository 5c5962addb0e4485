/*
 * Central action hub that joins the session, consumer and app-launcher contracts. It adds app and
 * message-of-the-day events, and it adds RequestNewInput and RemoveRequest for queuing and
 * withdrawing actions.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void AutoLoginCancelledDelegate();

    public interface IActionCenter : IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        /// <summary>
        /// This redeclares AppShortcutStore with a setter, while IActionCenterConsumer declares it
        /// get-only. Code typed as the consumer can therefore read the store but not replace it,
        /// and one public get/set property satisfies both declarations.
        /// </summary>
        AppShortcutStore AppShortcutStore { get; set; }

        event AppTriggeredDelegate OnAppTriggered;
        event AppCancelledDelegate OnAppCancelled;
        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        event AutoLoginCancelledDelegate OnAutoLoginCancelled;
        event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

        void CleanUp();

        void RequestNewInput(IAction action);

        void RemoveRequest(IAction action, bool silent = false);
    }
}
