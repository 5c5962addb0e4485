using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Sites;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Logic to control how/when a gateway connects and disconnects,
    /// and how this is sensed and communicated with the sites.
    /// </summary>
    public interface IGatewayLogic : System.IDisposable
    {
        bool IsConnected { get; }

        bool NeedsUpdate { get; }

        string GatewayName { get; }

        /// <summary>
        /// The current time is passed in rather than read from the clock, so the caller drives all
        /// timing.
        /// </summary>
        void Process(Time currentTime);

        void ForceReconnect();

        void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
    }
}
