using System;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// A subscription to device network changes; disposing it ends the subscription.
    /// </summary>
    public interface INetworkChangeSubscription : IDisposable
    {
    }
}
