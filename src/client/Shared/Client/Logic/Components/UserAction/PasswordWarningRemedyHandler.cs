/*
 * Shows a password expiration warning built from the consumable's message and expiry time, and
 * removes the request once the user answers it; other consumables and actions are ignored.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is not PasswordWarningConsumable warningConsumable)
            return Task.CompletedTask;

        var userAction = new PasswordExpirationAction(warningConsumable.Message, warningConsumable.Expires);
        RequestAction(userAction, props);

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        // Any response only dismisses the warning; nothing else is recorded.
        if (action is PasswordExpirationAction passwordExpirationAction)
            Logic.RemoveRequest(passwordExpirationAction);

        return Task.CompletedTask;
    }
}
