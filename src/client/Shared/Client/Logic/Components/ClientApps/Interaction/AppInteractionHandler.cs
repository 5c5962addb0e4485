/*
 * Runs the sequence of user actions tied to an app shortcut, then launches the app.
 * HandleAppPressedAsync discards any current interaction, builds a new AppInteraction for the
 * stored app and prepares its first step. When a step ends, UserActionFinished only sets a flag,
 * and the next SynchronizeInteractionsAsync call moves to the next step. When no steps remain, the
 * app is launched unless the interaction was blocked, and the interaction is disposed. Only one
 * interaction exists at a time.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteractionHandler(
    ClientAppStore clientAppStore,
    IUserActionInteractionProvider userActionInteractionProvider,
    IAppLauncher appLauncher)
    : IUserActionEndListener
{
    private readonly ClientAppStore clientAppStore = clientAppStore;
    private readonly IUserActionInteractionProvider userActionInteractionProvider = userActionInteractionProvider;
    private readonly IAppLauncher appLauncher = appLauncher;

    private AppInteraction? _existingAppInteraction;
    private bool _processNextInteraction;

    public async Task HandleAppPressedAsync(string id)
    {
        Log.Info($"Starting the process for App Shortcut '{id}'.");
        if (_existingAppInteraction != null)
        {
            DisposeAppInteraction();
        }

        // An unknown ID throws to the caller before any new interaction is created.
        if (!clientAppStore.StoredAppExists(id))
        {
            throw new MissingIdException($"Could not retrieve stored client app with ID '{id}'");
        }

        var lookup = new ClientAppStoreFetcher(id, clientAppStore);
        var application = lookup.GetClientApp();
        _existingAppInteraction = new AppInteraction(userActionInteractionProvider, lookup, application.DisplayName);
        // This handler is passed as the end listener, so finishing a step calls
        // UserActionFinished.
        await NextUserActionInteractionAsync();
    }

    public void HandleAppCancelled(string id)
    {
        _existingAppInteraction?.Dispose();
        _existingAppInteraction = null;
    }

    public async Task SynchronizeInteractionsAsync()
    {
        // The flag is cleared before the await, so overlapping calls advance the interaction only
        // once.
        if (_processNextInteraction)
        {
            _processNextInteraction = false;
            await NextUserActionInteractionAsync();
        }
    }

    private async Task NextUserActionInteractionAsync()
    {
        if (_existingAppInteraction == null)
        {
            Log.Warn("App Shortcut is not available for interaction.");
            return;
        }

        try
        {
            if (_existingAppInteraction.InteractionsExists())
            {
                await _existingAppInteraction.PrepareNextInteractionAsync(this);
            }
            else
            {
                AppInteractionFinished();
            }
        }
        catch (MissingIdException e)
        {
            Log.Warn($"Failed to prepare user interaction on app with message '{e.Message}'");
            // A missing ID aborts the whole interaction, and the app is not launched.
            DisposeAppInteraction();
        }
    }

    public void UserActionFinished() =>
        _processNextInteraction = true;

    private void AppInteractionFinished()
    {
        var appUri = _existingAppInteraction!.GetAppUri();
        var appDisplayName = _existingAppInteraction.GetAppDisplayName();

        // A blocked interaction skips the launch but is still disposed below.
        if (!_existingAppInteraction.InteractionBlocked())
        {
            try
            {
                appLauncher.Launch(appUri, appDisplayName);
            }
            catch (ErrorMessageException e)
            {
                // Launch errors are logged, and the interaction is still disposed.
                Log.Error($"App {appUri} crashed unexpectedly. {e.Message}");
            }
        }
        else
        {
            Log.Info($"AppShortcut URL was prevented from opening. {appUri}");
        }

        DisposeAppInteraction();
    }

    private void DisposeAppInteraction()
    {
        // Clearing the flag stops a pending step of the disposed interaction from being processed
        // later.
        _processNextInteraction = false;
        _existingAppInteraction?.Dispose();
        _existingAppInteraction = null;
    }
}
