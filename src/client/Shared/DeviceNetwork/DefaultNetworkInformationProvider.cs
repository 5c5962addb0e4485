/*
 * Lists the machine's network adapters through an injected filter and collects DNS suffixes from
 * the active ones; the filter always receives the lowercased adapter description.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Shared.DeviceNetwork;

public class DefaultNetworkInformationProvider : INetworkInformationProvider
{
    public DefaultNetworkInformationProvider(IAdapterFilter adapterFilter) => _adapterFilter = adapterFilter;

    private readonly IAdapterFilter _adapterFilter;

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        // Each call queries the adapters afresh; nothing is cached.
        return NetworkInterface.GetAllNetworkInterfaces().Where(adapter => !this._adapterFilter.Exclude(adapter.Description.ToLower()));
    }

    public IEnumerable<string> GetDnsSuffixes()
    {
        var networkAdapters = NetworkInterface.GetAllNetworkInterfaces().Where(NotOwnAdapter).ToList();
        Debug.Log.Debug($"Found {networkAdapters.Count} adapters.");
        // Only adapters that are up or in an unknown state and are not loopback contribute, and
        // suffixes are not deduplicated.
        foreach (var adapter in networkAdapters.Where(adapter => adapter.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var ipProperties = adapter.GetIPProperties();
            Debug.Log.Debug(adapter.Name + ": " + ipProperties.DnsSuffix);
            // As an iterator, this method does no work and no logging until it is enumerated.
            yield return ipProperties.DnsSuffix;
        }
    }

    private bool NotOwnAdapter(NetworkInterface adapter)
    {
        return !this._adapterFilter.IsOwnAdapter(adapter.Description.ToLower());
    }
}
