/*
 * Drives the client update prompt from update results. The first Complete result creates a single
 * NewClientUpdateAction and keeps the start-update delegate. Later Complete, Downloading and Error
 * results only change that action's flags and refresh it. When the user answers, ProcessAsync
 * clears the flags and calls the stored delegate; if starting fails, it shows the delegate's error
 * and sets IsInformed again.
 */
using System;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class UpdateClientHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Set only by the first Complete result and called from ProcessAsync.
    /// </summary>
    private StartUpdatingDelegate _startUpdating;
    private NewClientUpdateAction _updateClientAction;

    public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not UpdateClientConsumable updateClientConsumable)
            return Task.CompletedTask;

        var updateResult = updateClientConsumable.UpdateResult;

        switch (updateResult.State)
        {
            // Cases are matched in order, so a Complete result updates the existing action when
            // there is one and creates it otherwise.
            case UpdateClientState.Complete when _updateClientAction != null:
                Log.Debug("Update state 'complete'");
                // An empty link in a later result keeps the link already on the action.
                if (!string.IsNullOrEmpty(updateResult.UpdateLink))
                    _updateClientAction.UpdateLink = updateResult.UpdateLink;
                _updateClientAction.IsDownloading = false;
                Logic.RequestNewInput(_updateClientAction);
                break;

            case UpdateClientState.Complete:
                Log.Debug("Update state 'complete' - create update action");

                _startUpdating = updateResult.StartUpdateAction;
                _updateClientAction = new NewClientUpdateAction
                {
                    IsInformed = true,
                    UpdateLink = updateResult.UpdateLink,
                    IsUpgradableGnomeSoftware = updateResult.IsUpgradableGnomeSoftware,
                };
                RequestAction(_updateClientAction, props);
                break;

            // Downloading and Error results that arrive before any Complete have no action to
            // update, so they fall to the default case and are only logged.
            case UpdateClientState.Downloading when _updateClientAction != null:
                Log.Debug("Update state 'downloading' - create update action");
                _updateClientAction.IsDownloading = true;
                Logic.RequestNewInput(_updateClientAction);
                break;

            case UpdateClientState.Error when _updateClientAction != null:
                Log.Debug("Update state 'error'");
                _updateClientAction.IsDownloading = false;
                Logic.RequestNewInput(_updateClientAction);
                break;

            default:
                Log.Debug($"Unhandled update state: '{Enum.GetName(updateResult.State.GetType(), updateResult.State)}'");
                break;
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is not NewClientUpdateAction)
            return Task.CompletedTask;

        // The flags are cleared and the prompt refreshed before the update starts.
        _updateClientAction.IsInformed = false;
        _updateClientAction.IsDownloading = false;
        Logic.RequestNewInput(_updateClientAction);

        Log.Info("Trigger version update");

        // On success nothing further happens here. On failure the delegate's error message is
        // shown and the flags are put back to how a newly created action has them.
        if (_startUpdating(out var errorMessage))
        {
            return Task.CompletedTask;
        }

        Log.Warn("Failed to start update package");
        _updateClientAction.ErrorMessage = errorMessage;
        _updateClientAction.IsInformed = true;
        _updateClientAction.IsDownloading = false;
        Logic.RequestNewInput(_updateClientAction);

        return Task.CompletedTask;
    }
}
