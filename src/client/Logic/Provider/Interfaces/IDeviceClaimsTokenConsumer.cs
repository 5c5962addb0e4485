/*
 * Read-only access to a DeviceClaimsToken, plus an event for its updates.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface IDeviceClaimsTokenConsumer
    {
        event DeviceClaimsUpdated DeviceClaimsUpdated;

        DeviceClaimsToken DeviceClaimsToken { get; }
    }
}
