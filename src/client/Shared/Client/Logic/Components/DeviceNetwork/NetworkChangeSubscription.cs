using Shared.Debug;
using Shared.Extensions;
using System;
using System.Net.NetworkInformation;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    /// <summary>
    /// Provides managed subscription to device network address change events.
    /// </summary>
    public class NetworkChangeSubscription : INetworkChangeSubscription
    {
        private readonly NetworkAddressChangedEventHandler _handler;
        /// <summary>
        /// Dispose unsubscribes only if the += succeeded.
        /// </summary>
        private readonly bool _subscribed;

        /// <summary>
        /// Creates a subscription to recieve network address change events.
        /// </summary>
        /// <param name="onChangeReset">Action to perform on network address change.</param>
        public NetworkChangeSubscription(Action onChangeReset)
        {
            // Kept in a field so the same delegate instance can be removed in Dispose.
            _handler = (sender, args) => {
                onChangeReset?.Invoke();
            };
            try
            {
                NetworkChange.NetworkAddressChanged += _handler;
                _subscribed = true;
            }
            catch (NetworkInformationException ex)
            {
                // The failure is logged, not thrown; the object is still created and its Dispose
                // does nothing.
                Log.Warn($"Failed to add network address change listener: {ex.GetMessage()}");
            }
        }

        /// <summary>
        /// Removes the event subscription.
        /// </summary>
        public void Dispose()
        {
            if (!_subscribed) return;

            try
            {
                NetworkChange.NetworkAddressChanged -= _handler;
            }
            catch (NetworkInformationException ex)
            {
                Log.Warn($"Failed to remove network address change listener: {ex.GetMessage()}");
            }
        }
    }
}
