/*
 * Turns a remedy display-message consumable into a DisplayMessageAction request for the UI, and
 * removes that request once the matching user action comes back for processing. Both methods
 * complete synchronously.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
{
    public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyDisplayMessage displayMessage)
        {
            var uiAction = new DisplayMessageAction(displayMessage.ActionIdentifier, displayMessage.Message,
                displayMessage.GroupId);
            RequestAction(uiAction, props);
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is DisplayMessageAction)
        {
            // Removing the request here closes the cycle that RequestAction opened in
            // ConsumeAsync; other action types are left untouched.
            Logic.RemoveRequest(action);
        }

        return Task.CompletedTask;
    }
}
