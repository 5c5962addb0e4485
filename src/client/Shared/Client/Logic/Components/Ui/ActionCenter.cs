/*
 * Keeps the list of actions waiting on a consumer and passes events between the shortcut handler,
 * the consumer and the UI. Actions come in through RequestNewInput, which adds them, marks them as
 * waiting for input and raises OnPendingConsumerActionsUpdated. They leave through RemoveRequest,
 * which also drops every action sharing one of their group ids and then finishes the action.
 * Consumers read a copy of the list and act by id through ActivateAction, DeactivateAction,
 * AppCancelled and ConfirmMessageOfTheDay, each of which first looks up the user action with that
 * id.
 */
using System.Runtime.InteropServices;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui;

public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
{
    /// <summary>
    /// Changed in place by add, remove and clear, so readers get a copy from
    /// GetPendingConsumerActions rather than this list.
    /// </summary>
    private readonly List<IAction> _actions;
    private readonly IShortcutHandler _shortcutHandler;
    private AppShortcutStore _appShortcutStore;

    public ActionCenter(IShortcutHandler shortcutHandler)
    {
        _actions = [];
        _appShortcutStore = new AppShortcutStore();
        _shortcutHandler = shortcutHandler;
        // Forwards the event from the consumer to the ui (Same executable)
        _shortcutHandler.WeblinkActivated += SendWeblink;
    }

    public event AppShortcutLaunchedDelegate? OnAppShortcutLaunched;
    public event PendingConsumerActionsUpdatedDelegate? OnPendingConsumerActionsUpdated;
    public event AppTriggeredDelegate? OnAppTriggered;
    public event AppCancelledDelegate? OnAppCancelled;
    public event WeblinkActivatedDelegate? OnSendWeblink;
    public event SamlLinkDelegate? OnSendSamlLink;
    public event SendCurrentStateDelegate? OnSendCurrentState;
    public event AutoLoginCancelledDelegate? OnAutoLoginCancelled;
    public event MessageOfTheDayConfirmedDelegate? OnMessageOfTheDayConfirmed;

    /// <summary>
    /// Takes a snapshot with ToList so stopping OTP tasks cannot disturb the loop, then empties the
    /// actions and shortcuts. Listeners are notified even when nothing was pending.
    /// </summary>
    public void CleanUp()
    {
        foreach (var otpAction in _actions.ToList().OfType<OtpAction>())
        {
            otpAction.StopTask();
        }

        _actions.Clear();
        _appShortcutStore.Clear();
        NotifyOnPendingConsumerActionsUpdated();
    }

    /// <summary>
    /// Launch an App that has been registered with
    /// CLI or UI. The url is passed to the shortcut handler and then
    /// OnAppShortcutLaunched is raised with the url, the source and whether
    /// the url was handled.
    /// </summary>
    public void Launch(string uri, string source)
    {
        Log.Info($"Launching App with URL '{uri}'");
        var handled = _shortcutHandler.HandleUrl(uri);
        // The event fires whether or not the handler accepted the url, with handled telling
        // listeners which case happened.
        OnAppShortcutLaunched?.Invoke(uri, source, handled);
    }

    public void AppTriggered(string id)
    {
        OnAppTriggered?.Invoke(id);
    }

    public void AppCancelled(string id)
    {
        // Listeners hear the cancel before the lookup, so they are told even for an id with no
        // matching action.
        OnAppCancelled?.Invoke(id);
        var actionFromId = GetUserActionFromId(id);
        if (actionFromId == null)
        {
            return;
        }
        actionFromId.Deactivate();
        // Only dismissable actions leave the list; others stay, deactivated. Current state is sent
        // in both cases.
        if (actionFromId.Dismissable)
        {
            RemoveRequest(actionFromId);
        }
        SendCurrentState();
    }

    public void SendWeblink(string url)
    {
        OnSendWeblink?.Invoke(url);
    }

    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    public void ActivateAction(string id)
    {
        var userAction = GetUserActionFromId(id);
        if (userAction == null)
        {
            Log.Debug($"Nothing to activate '{id}'.");
            return;
        }

        userAction.Activate();
    }

    public void DeactivateAction(string id)
    {
        var userAction = GetUserActionFromId(id);
        if (userAction == null)
        {
            Log.Debug($"Nothing to deactivate '{id}'.");
            return;
        }

        userAction.Deactivate();
        // The removal rule here is NotSupported, unlike AppCancelled, which checks Dismissable.
        if (userAction.NotSupported)
        {
            RemoveRequest(userAction);
        }
        SendCurrentState();
    }

    /// <summary>
    /// Skips actions that are not user actions and returns the first id match, or null when none
    /// matches.
    /// </summary>
    public IUserAction? GetUserActionFromId(string id)
    {
        return _actions.Where(action => action is IUserAction)
                       .Cast<IUserAction>()
                       .FirstOrDefault(ua => ua.Id == id);
    }

    public List<IAction> GetPendingConsumerActions()
    {
        Log.Trace("Retrieve pending consumer actions");
        // The spread copies the backing span into a new list, so callers can neither change
        // _actions nor see later changes.
        return [.. CollectionsMarshal.AsSpan(_actions)];
    }

    /// <inheritdoc />
    public void RequestNewInput(IAction action)
    {
        // If already present, no need to throw a new event again, the request is already in the action list
        if (!ActionAlreadyExist(action))
        {
            AddAction(action);
        }

        Log.Debug($"Request new input for '{action.PrintClassName()}'");
        // Runs even when the action was already present, so a repeated request puts an existing
        // action back into waiting and notifies again.
        action.WaitForUserInput();
        NotifyActionUpdated(action);
    }

    /// <inheritdoc />
    public void RemoveRequest(IAction action, bool silent = false)
    {
        if (Log.IsDebugEnabled)
        {
            string silently = silent ? "silently" : "";
            Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
        }

        if (!ActionAlreadyExist(action))
        {
            Log.Debug("Action could not be found");
            return;
        }

        try
        {
            // Example: with GroupIds [A, B], every action whose groups contain A or B is
            // collected. An action in both groups is listed twice, and its second Remove just
            // returns false.
            var actionsToRemove = new List<IAction>();
            foreach (var groupId in action.GroupIds)
            {
                actionsToRemove.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
            }

            foreach (var groupAction in actionsToRemove)
            {
                _actions.Remove(groupAction);
            }

            // Removes the action itself as well, which is the only removal when it has no group
            // ids.
            _actions.Remove(action);
        }
        catch (ArgumentOutOfRangeException)
        {
            Log.Warn("Action already removed.");
            return;
        }

        // Reached only after a successful removal, so an action that was not found is never
        // finished or announced.
        action.Finish();
        if (!silent)
        {
            NotifyActionUpdated(action);
        }
    }

    private void AddAction(IAction action)
    {
        // Example: an existing user action with groups [A] and a new one with the same Id and
        // groups [A, B]. The existing one becomes [A, B] and the new object is not added.
        if (action is IUserAction newUserAction && newUserAction.GroupIds.Count > 0)
        {
            IUserAction? existingAction = GetUserActionFromId(newUserAction.Id);
            if (existingAction != null)
            {
                newUserAction.GroupIds.ForEach(e => {
                    if (!existingAction.GroupIds.Contains(e))
                    {
                        existingAction.GroupIds.Add(e);
                    }});
                return;
            }
        }

        // Only one client-update action is kept, and the newest replaces any earlier ones.
        if (action is NewClientUpdateAction)
        {
            var existingUpdateRequests = _actions.FindAll(a => a is NewClientUpdateAction);
            foreach (var a in existingUpdateRequests)
            {
                _actions.Remove(a);
            }
        }

        _actions.Add(action);
    }

    private bool ActionAlreadyExist(IAction action)
    {
        if (action.GroupIds.Count == 0)
        {
            return _actions.Contains(action);
        }

        // With group ids, an equal action also needs GroupIds that Equals the new action's
        // collection. Otherwise the action counts as absent, and AddAction then merges the groups.
        var existingAction = _actions.Find(a => a.Equals(action));
        if (existingAction == null)
        {
            return false;
        }

        return action.GroupIds.Equals(existingAction.GroupIds);
    }

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public AppShortcutStore AppShortcutStore
    {
        get => _appShortcutStore;
        // Replacing the store sends current state, but CleanUp clears it in place and raises only
        // the pending-actions event.
        set
        {
            _appShortcutStore = value;
            SendCurrentState();
        }
    }

    public void CancelAutoLogin()
    {
        // The loop works on a snapshot and only resets the auto-login flags. The actions stay in
        // the list.
        foreach (var authenticationLoginAction in _actions.ToList().OfType<AuthenticationLoginAction>())
        {
            authenticationLoginAction.AutoLoginOngoing = false;
            authenticationLoginAction.Processing = false;
        }

        OnAutoLoginCancelled?.Invoke();
    }

    public void ConfirmMessageOfTheDay(string id, bool hideMessage)
    {
        // Ids that are not message-of-the-day actions are ignored.
        if (GetUserActionFromId(id) is not MessageOfTheDayAction motd)
        {
            return;
        }

        // The message is removed, with notification, whether or not it is hidden. Only hiding
        // raises OnMessageOfTheDayConfirmed.
        RemoveRequest(motd);
        if (hideMessage)
        {
            OnMessageOfTheDayConfirmed?.Invoke(motd.Collective, motd.Message);
        }
    }

    private void NotifyActionUpdated(IAction? action)
    {
        if (action == null)
        {
            return;
        }

        NotifyOnPendingConsumerActionsUpdated();
    }

    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
        OnPendingConsumerActionsUpdated?.Invoke();
    }
}
