/*
 * Shows the remedies of one client app to the user, one step at a time. On each call it reads the
 * app fresh from the store fetcher and keeps the active remedies whose action identifier this
 * instance has not used yet. It hands either the first of these, or every remedy sharing the first
 * one's group id, to the user-action provider as fullscreen, dismissible consumables. It then
 * records the identifiers in _usedRemedies, so the next PrepareNextInteractionAsync call moves on.
 * Callers should check InteractionsExists first, because PrepareNextInteractionAsync calls
 * First(), which throws on an empty list.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using ClientAppRemedy = Shared.Client.Logic.Components.ClientApps.Types.ClientAppRemedy;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteraction : IDisposable
{
    private readonly IUserActionInteractionProvider _userActionInteractionProvider;
    private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
    private readonly string _displayName;
    /// <summary>
    /// Holds the action identifiers already handed to the provider. Only key presence is checked,
    /// so the stored value is always true and carries no meaning.
    /// </summary>
    private readonly Dictionary<string, bool> _usedRemedies;

    public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider,
        ClientAppStoreFetcher clientAppStoreFetcher, string displayName)
    {
        _userActionInteractionProvider = userActionInteractionProvider;
        _clientAppStoreFetcher = clientAppStoreFetcher;
        _displayName = displayName;
        _usedRemedies = new Dictionary<string, bool>();
    }

    public void Dispose()
    {
        // Asks the provider to take down whatever interaction is still showing when this instance
        // goes away.
        _userActionInteractionProvider.TryRemoveExisting();
    }

    public string GetAppUri()
    {
        return _clientAppStoreFetcher.GetClientApp().Data.Uri;
    }

    public string GetAppDisplayName()
    {
        return _clientAppStoreFetcher.GetClientApp().DisplayName;
    }

    public bool InteractionsExists()
    {
        return GetAvailableUserActions().Any();
    }

    public bool InteractionBlocked()
    {
        // Read from the store on every call, so a change in blocked state shows up without
        // recreating this object.
        return _clientAppStoreFetcher.GetClientApp().IsBlocked();
    }

    public async Task PrepareNextInteractionAsync(IUserActionEndListener userActionEndListener)
    {
        var remedies = GetAvailableUserActions();

        var firstRemedy = remedies.First();
        // Grouping is decided only by the first available remedy. For example, with [A(g1), B(no
        // group), C(g1)], A and C are shown together and B waits for the next call. With [B, A,
        // C], only B is shown.
        if (!string.IsNullOrEmpty(firstRemedy.GroupId))
        {
            var remediesWithSameGroupId = remedies.Where(remedy => remedy.GroupId == firstRemedy.GroupId).ToList();
            await SetupMultipleUserActionAppInteractionAsync(remediesWithSameGroupId,
                userActionEndListener);
        }
        else
        {
            await SetupUserActionAppInteractionAsync(firstRemedy, userActionEndListener);
        }
    }

    private async Task SetupMultipleUserActionAppInteractionAsync(IList<ClientAppRemedy> clientAppRemedies,
        IUserActionEndListener userActionEndListener)
    {
        var firstRemedy = clientAppRemedies.First();
        Log.Info($"Triggering Remedy Action {firstRemedy.Type} with groupId {firstRemedy.GroupId} for the App Shortcut. Remedy count: {clientAppRemedies.Count()}");

        List<IConsumable> list = new List<IConsumable>();
        foreach (var clientAppRemedy in clientAppRemedies)
        {
            IConsumable consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
            list.Add(consumable);
            // Identifiers are marked used before the provider call, so a group counts as consumed
            // even if creating the interactions throws.
            _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, value: true);
        }

        await _userActionInteractionProvider.CreateMultipleUserInteractionsAsync(list, userActionEndListener, new ConsumableProperties
        {
            ShowFullscreen = true,
            DisplayName = _displayName,
            Dismissible = true
        });
    }

    private async Task SetupUserActionAppInteractionAsync(ClientAppRemedy clientAppRemedy,
        IUserActionEndListener userActionEndListener)
    {
        Log.Info($"Triggering Remedy Action {clientAppRemedy.Type} for the App Shortcut.");
        IConsumable consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
        await _userActionInteractionProvider.CreateUserInteractionAsync(consumable, userActionEndListener, new ConsumableProperties
        {
            ShowFullscreen = true,
            DisplayName = _displayName,
            Dismissible = true
        });

        // Unlike the grouped path, the remedy is marked used only after the provider call
        // completes, so a throwing call leaves it available for the next attempt.
        _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, value: true);
    }

    private IList<ClientAppRemedy> GetAvailableUserActions()
    {
        // Re-reads the remedies on every call. Inactive remedies and ones already shown are
        // skipped, and the store's order decides which remedy counts as first.
        return _clientAppStoreFetcher.GetClientApp().Remedies
            .Where(remedy => remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier))
            .ToList();
    }
}
