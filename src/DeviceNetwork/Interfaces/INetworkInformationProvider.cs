/*
 * Supplies a filtered sequence of System.Net network interfaces and a sequence of DNS suffix
 * strings.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Shared.DeviceNetwork
{
    public interface INetworkInformationProvider
    {
        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

        IEnumerable<string> GetDnsSuffixes();
    }
}
