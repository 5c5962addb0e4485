/*
 * Inert implementation: it never raises its events and relies on the interface's empty Initialize,
 * Process and ResetTimeout.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class NullDeviceNetworkLogic : IDeviceNetworkLogic
    {
        public event Suspend? OnSuspend;
        public event Resume? OnResume;
        public event IpAddressChange? OnIpAddressChange;

        public void Dispose() {}
    } 
}
