/*
 * Collects profile configuration updates and applies the newest one once the user confirms.
 * ConsumeAsync keeps only the latest update and requests a single confirmation action while one is
 * pending. ProcessAsync starts the apply on a background task and polls it by re-enqueuing the
 * action. Once the task is done it removes the request, reports an error, or starts over when a
 * newer update arrived in the meantime.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

public class ProfileConfigurationUpdateHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    private ProfileConfigurationUpdateConsumable _profileConfigurationUpdate;
    /// <summary>
    /// Background apply in progress, or null. Its result is the update it applied, which is
    /// compared with the latest stored update to detect a newer arrival.
    /// </summary>
    private Task<ProfileConfigurationUpdateConsumable> _applyConfigurationTask;

    public override Task ConsumeAsync(IConsumable consumable, ConsumableProperties props)
    {
        if (consumable is not ProfileConfigurationUpdateConsumable profileConfigurationUpdate)
            return Task.CompletedTask;

        // Only the first update creates a user action. Later ones just replace the stored update,
        // so the pending action applies the newest one.
        if (_profileConfigurationUpdate == null)
        {
            Log.Info("Creating update profile configuration action");
            _profileConfigurationUpdate = profileConfigurationUpdate;
            RequestAction(new ProfileConfigurationUpdateAction(), props);
        }
        else
        {
            Log.Debug("Updating existing update profile configuration action");
            _profileConfigurationUpdate = profileConfigurationUpdate;
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is not ProfileConfigurationUpdateAction profileConfigurationUpdateAction ||
            _profileConfigurationUpdate == null)
            return Task.CompletedTask;

        // The ??= starts an apply only when no task is held, so repeated processing polls the same
        // task. The update is captured in a local at start because the field can be replaced while
        // the apply is awaited.
        _applyConfigurationTask ??= Task.Run(async () =>
        {
            Log.Info("Trigger profile configuration update");
            var profileConfigurationUpdate = _profileConfigurationUpdate;
            await profileConfigurationUpdate.ApplyProfileConfigurationAsync();
            profileConfigurationUpdateAction.ErrorMessage = null;
            return profileConfigurationUpdate;
        });


        // A finished task whose update is no longer the latest means a newer one arrived during
        // the apply. Clearing the task and requeuing starts a fresh apply: for example, A is
        // applied, B arrives meanwhile, A != B, so B is applied on the next pass.
        if (_applyConfigurationTask.IsCompletedSuccessfully && _applyConfigurationTask.Result != _profileConfigurationUpdate)
        {
            _applyConfigurationTask = null;
            Logic.EnqueueAction(profileConfigurationUpdateAction);
        }
        else if (_applyConfigurationTask.IsCompletedSuccessfully)
        {
            Log.Info("Profile configuration update successfully applied");
            _profileConfigurationUpdate = null;
            _applyConfigurationTask = null;
            Logic.RemoveRequest(profileConfigurationUpdateAction);
        }
        else if (_applyConfigurationTask.IsFaulted || _applyConfigurationTask.IsCanceled)
        {
            // Exceptions from Task.Run arrive wrapped in an AggregateException, so the inner
            // exception holds the real cause. A cancelled task has no exception, which leads to
            // the contact-admin message and "Unknown reason".
            var exception =
                _applyConfigurationTask.Exception?.InnerException ?? _applyConfigurationTask.Exception;

            // Only an ErrorMessageException's own text is shown to the user; any other failure
            // gets a generic message.
            var errorMessage = exception is ErrorMessageException
                ? DisplayMessages.InvalidConfigurationUpdate + ": " + exception.Message
                : DisplayMessages.InvalidConfigurationUpdateContactAdmin;

            Log.Error("Failed to apply profile configuration: " + (exception?.Message ?? "Unknown reason"));
            profileConfigurationUpdateAction.ErrorMessage = new ErrorMessage(errorMessage);
            _applyConfigurationTask = null;
            // On failure _profileConfigurationUpdate is kept, so processing the action again
            // retries the same update.
            Logic.RequestNewInput(profileConfigurationUpdateAction);
        }
        else
        {
            // queue if the task is still processing
            Logic.EnqueueAction(profileConfigurationUpdateAction);
        }

        return Task.CompletedTask;
    }
}
