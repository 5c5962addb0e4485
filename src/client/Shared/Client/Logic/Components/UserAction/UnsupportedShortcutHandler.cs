/*
 * Shows a notice naming the source of a shortcut that cannot be used. The notice is removed either
 * when the user answers it or when the action is deactivated.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class UnsupportedShortcutHandler : UserActionLifeCycleHandler
{
    public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not UnsupportedShortcutConsumable unsupportedAppShortcutConsumable)
            return Task.CompletedTask;

        var userAction = new UnsupportedShortcutAction(unsupportedAppShortcutConsumable.Source);
        // The lambda captures this specific action, so deactivation removes exactly the request it
        // belongs to.
        userAction.OnDeactivate += () => { Logic.RemoveRequest(userAction); };

        RequestAction(userAction, props);

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is UnsupportedShortcutAction)
            Logic.RemoveRequest(action);

        return Task.CompletedTask;
    }
}
