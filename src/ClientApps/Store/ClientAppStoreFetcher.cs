/*
 * Looks up one app by a fixed id in a shared ClientAppStore on every call, so the result reflects
 * the store's current contents rather than its state at construction.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Store;

public class ClientAppStoreFetcher
{
    private readonly string _entitlementId;
    private readonly ClientAppStore _clientAppStore;

    public ClientAppStoreFetcher(string entitlementId, ClientAppStore clientAppStore)
    {
        _entitlementId = entitlementId;
        _clientAppStore = clientAppStore;
    }

    public ClientApp GetClientApp()
    {
        // Throws MissingIdException when no source currently holds the id, for example after its
        // source was pruned.
        if (!_clientAppStore.TryGetStoredApp(_entitlementId, out var storedClientApp))
        {
            throw new MissingIdException("Could not retrieve stored client app with entitlement ID '" + _entitlementId + "'");
        }

        return storedClientApp.ClientApp;
    }
}
