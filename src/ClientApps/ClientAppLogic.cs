using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Keeps the App Shortcuts of the Action Center in line with the apps sent by the sites
/// and the entitlements, and runs the remedies of a triggered app before launching it.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly IActionCenter _actionCenter;
    private readonly ITokenProvider _tokenProvider;
    private readonly IClientAppSourcesProvider _appSourcesProvider;
    private readonly ClientAppSynchronizer _clientAppSynchronizer;
    private readonly AppInteractionHandler _appInteractionHandler;

    public ClientAppLogic(IActionCenter actionCenter, ITokenProvider tokenProvider,
        IClientAppSourcesProvider appSourcesProvider, IUserActionInteractionProvider userActionInteractionProvider)
    {
        _actionCenter = actionCenter;
        _tokenProvider = tokenProvider;
        _appSourcesProvider = appSourcesProvider;

        var clientAppStore = new ClientAppStore();
        _clientAppSynchronizer = new ClientAppSynchronizer(clientAppStore, actionCenter);
        _appInteractionHandler = new AppInteractionHandler(clientAppStore, userActionInteractionProvider, actionCenter);

        _actionCenter.OnAppTriggered += HandleAppTriggeredAsync;
        _actionCenter.OnAppCancelled += HandleAppCancelled;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
    }

    public void ParseEntitlementToken(IEnumerable<SiteEntitlements>? siteEntitlements)
    {
        _clientAppSynchronizer.StoreInitialList(siteEntitlements ?? []);
    }

    public async Task ProcessAsync()
    {
        if (_appSourcesProvider.AppSourceProvidersChanged(out var sources))
        {
            _clientAppSynchronizer.SynchronizeAppList(sources.ToList());
        }
        else if (_clientAppSynchronizer.InitialListUpdated)
        {
            _clientAppSynchronizer.SynchronizeApps();
        }

        await _appInteractionHandler.SynchronizeInteractionsAsync();
    }

    public void Dispose()
    {
        _actionCenter.OnAppTriggered -= HandleAppTriggeredAsync;
        _actionCenter.OnAppCancelled -= HandleAppCancelled;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
    }

    private async Task HandleAppTriggeredAsync(string id)
    {
        try
        {
            await _appInteractionHandler.HandleAppPressedAsync(id);
        }
        catch (MissingIdException e)
        {
            Log.Warn($"App Shortcut '{id}' cannot be launched: {e.Message}");
        }
    }

    private void HandleAppCancelled(string id)
    {
        _appInteractionHandler.HandleAppCancelled(id);
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        ParseEntitlementToken(authorizationData.SiteEntitlements);
        return Task.CompletedTask;
    }
}
