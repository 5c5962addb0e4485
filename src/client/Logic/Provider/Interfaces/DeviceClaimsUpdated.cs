/*
 * Callback carrying a DeviceClaimsToken, used by the IDeviceClaimsTokenConsumer
 * DeviceClaimsUpdated event.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void DeviceClaimsUpdated(DeviceClaimsToken deviceClaimsToken);
}
