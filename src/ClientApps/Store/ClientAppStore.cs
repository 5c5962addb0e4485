/*
 * Stores the client apps reported by each source, keyed by source id. Each app is wrapped with
 * whether its source was connected at update time. Update replaces a source's entry wholesale, and
 * RemoveUnusedSources prunes ids no longer reported. Lookups scan every source for an app id, and
 * all of these take the same lock.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Store;

public class ClientAppStore
{
    private readonly ConcurrentDictionary<string, IEnumerable<StoredClientApp>> _storedSourceClientApps;
    private readonly object _storeLock = new();

    public ClientAppStore()
    {
        _storedSourceClientApps = new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();
    }


    /// <summary>
    /// Returns the live dictionary itself, so the lock covers only the return, not the caller's
    /// later reads.
    /// </summary>
    public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> GetStoredApps()
    {
        lock (_storeLock)
        {
            return _storedSourceClientApps;
        }
    }

    public bool TryGetStoredApp(string entitlementId, out StoredClientApp foundStoredClientApp)
    {
        lock (_storeLock)
        {
            // Returns the first match in dictionary enumeration order. If two sources hold the
            // same app id, this code does not fix which one is found.
            foreach (var (_, sourceClientApps) in _storedSourceClientApps)
            {
                foreach (var storedClientApp in sourceClientApps)
                {
                    if (storedClientApp.ClientApp.Id != entitlementId)
                    {
                        continue;
                    }

                    foundStoredClientApp = storedClientApp;
                    return true;
                }
            }

            foundStoredClientApp = default;
            return false;
        }
    }

    public bool StoredAppExists(string entitlementId)
    {
        return TryGetStoredApp(entitlementId, out _);
    }

    public void Update(string storeId, bool sourceConnected, IEnumerable<ClientApp> clientAppsEnumerable)
    {
        lock (_storeLock)
        {
            var clientApps = clientAppsEnumerable.ToList();
            // Select is lazy over the copied list. The wrappers are rebuilt on each enumeration,
            // but always from this snapshot, so later changes to the caller's sequence do not
            // show.
            IEnumerable<StoredClientApp> storedClientApps = clientApps.Select(app => new StoredClientApp(sourceConnected, app));

            // Remove-then-add under the lock replaces an existing entry; for a new id it is a
            // plain add.
            if (_storedSourceClientApps.ContainsKey(storeId))
            {
                _storedSourceClientApps.TryRemove(storeId, out _);
            }

            _storedSourceClientApps.TryAdd(storeId, storedClientApps);
        }
    }

    /// <summary>
    /// Remove sources that are not included in the provided list.
    /// </summary>
    public void RemoveUnusedSources(IEnumerable<string> existingIdsEnumerable)
    {
        lock (_storeLock)
        {
            // The ids are materialized once because Contains runs for every stored id. Removals
            // happen in a second pass, after enumeration.
            var existingIds = existingIdsEnumerable.ToList();
            var inactiveIds = new List<string>();
            foreach (var (id, _) in _storedSourceClientApps)
            {
                if (existingIds.Contains(id))
                {
                    continue;
                }

                inactiveIds.Add(id);
            }

            foreach (var id in inactiveIds)
            {
                _storedSourceClientApps.TryRemove(id, out _);
            }
        }
    }
}
