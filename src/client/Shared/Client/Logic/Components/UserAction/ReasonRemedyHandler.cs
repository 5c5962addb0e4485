/*
 * Asks the user for a reason when a remedy requires one and records it as a device claim under the
 * remedy's claim suffix. ConsumeAsync builds the prompt from the remedy's properties and display
 * name. ProcessAsync asks again on a null or empty reason; otherwise it adds the claim and shows
 * success.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction;

public class ReasonRemedyHandler(UserActionLifeCycleLogic logic, IDeviceClaimsHandler claimsHandler)
    : UserActionLifeCycleHandler(logic)
{
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not RemedyReason reason)
            return Task.CompletedTask;

        var remedyProperties = reason.RemedyProperties;
        var remedyReason = new ReasonAction(reason.ActionIdentifier, remedyProperties.ClaimSuffix, reason.Message,
            remedyProperties.DisplayName, reason.GroupId);

        RequestAction(remedyReason, props);

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is not ReasonAction reasonAction)
            return Task.CompletedTask;

        // A null or empty reason is not accepted, and the prompt is shown again without setting
        // any error message.
        if (string.IsNullOrEmpty(reasonAction.Reason))
        {
            Logic.RequestNewInput(reasonAction);
            return Task.CompletedTask;
        }

        claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
        ShowSuccessfulFeedback(action);

        return Task.CompletedTask;
    }
}
