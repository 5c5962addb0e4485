/*
 * Contract for network watching; Initialize, Process and ResetTimeout default to empty bodies, so
 * implementers need supply only the three events and Dispose.
 */
using Shared.Base.Types;
using System;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public interface IDeviceNetworkLogic : IDisposable
    {
        event Suspend? OnSuspend;
        event Resume? OnResume;
        event IpAddressChange? OnIpAddressChange;

        void Initialize()
        {
        }

        void Process(Time currentTime)
        {
        }

        void ResetTimeout(int? addSeconds = null)
        {
        }
    }
}
