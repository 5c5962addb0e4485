/*
 * Keeps the action center's app shortcut list up to date. Changed sources are copied into the
 * ClientAppStore, and the stored apps are turned into shortcuts. Base shortcuts parsed from
 * entitlement tokens then fill in any keys the sources do not cover. The base store stays empty
 * until StoreInitialList succeeds.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps;

public class ClientAppSynchronizer
{
    private readonly ClientAppStore _clientAppStore;
    private readonly IActionCenter _actionCenter;
    /// <summary>
    /// Starts empty and is replaced wholesale by each successful StoreInitialList.
    /// </summary>
    private AppShortcutStore _baseShortcutStore;

    public ClientAppSynchronizer(ClientAppStore clientAppStore, IActionCenter actionCenter)
    {
        _clientAppStore = clientAppStore;
        _actionCenter = actionCenter;
        _baseShortcutStore = new AppShortcutStore();
    }

    public bool InitialListUpdated { get; private set; }

    /// <summary>
    /// Sync the list during a device update
    /// </summary>
    public void SynchronizeAppList(ICollection<IClientAppSourceProvider> appSourcesEnumerable)
    {
        SynchronizeSources(appSourcesEnumerable);
        SynchronizeApps();
    }

    /// <summary>
    /// Sync the list from device updates
    /// </summary>
    public void SynchronizeApps()
    {
        // Reset on every sync, so InitialListUpdated is true only between a successful
        // StoreInitialList and the next SynchronizeApps.
        InitialListUpdated = false;
        UpdateAppList();
    }

    /// <summary>
    /// Synchronize the app source list.
    /// Remove unused sources.
    /// Remove an old copy of sources and update store.
    /// </summary>
    private void SynchronizeSources(ICollection<IClientAppSourceProvider> appSources)
    {
        // Pruning first removes the apps of sources absent from this collection, even if those
        // sources never report another change.
        _clientAppStore.RemoveUnusedSources(appSources.Select(provider => provider.Id));

        foreach (var source in appSources)
        {
            // Null sources and unchanged sources are skipped, and their stored apps stay as they
            // were.
            if (source is not {SourceChanged: true})
            {
                continue;
            }

            var id = source.Id;
            var clientApps = source.ConsumeClientApps();
            // Consuming has already cleared the change flag, so a source with a null list is not
            // revisited until it is given apps again.
            if (clientApps == null)
            {
                Log.Debug(id.CreateCallerLog("App source is empty."));
                continue;
            }

            Log.Info(id.CreateCallerLog($"App source is {(source.IsOnline ? "online" : "offline")}" +
                                        $" with {clientApps.Count} client {(clientApps.Count <= 1 ? "app" : "apps")}."));

            if (Log.IsDebugEnabled)
            {
                Log.Debug(id.CreateCallerLog("Client apps: [" + string.Join(", ", clientApps.Select(app => "{" + app + "}")) + "]."));
            }

            _clientAppStore.Update(source.Id, source.IsOnline, clientApps);
        }
    }

    public void StoreInitialList(IEnumerable<SiteEntitlements> entitlementTokens)
    {
        try
        {
            _baseShortcutStore = ClientAppParser.ParseEntitlementApps(entitlementTokens);
            InitialListUpdated = true;
        }
        catch (Exception e)
        {
            // On failure, the previous base store and the InitialListUpdated value are both kept.
            Log.Error("Could not parse apps '" + e.Message + "'");
        }
    }

    private void UpdateAppList()
    {
        var storedApps = _clientAppStore.GetStoredApps();
        var shortcutStore = App.Connection.LiveApps.Empower.Types.AppShortcut.FromClientApps(storedApps);
        // Merge adds only keys missing from the source-derived store, so live source data takes
        // precedence over entitlement tokens for any key both provide.
        shortcutStore.Merge(_baseShortcutStore);
        _actionCenter.AppShortcutStore = shortcutStore;
    }
}
