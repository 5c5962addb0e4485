/*
 * Disposable source of site status. It publishes SiteConfig with an update event, takes Sites
 * through a write-only property, and exposes proxy auto-config, tamper-proofing and suspension
 * values. It also reports disconnected gateways, prerequisites and gateway login state.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public interface ISiteStatusProvider : IDisposable
    {
        event SiteConfigUpdated OnSiteConfigUpdated;
        SiteConfig SiteConfig { get; }
        /// <summary>
        /// Write-only, so callers can push Sites in but cannot read them back through this
        /// interface.
        /// </summary>
        Components.Sites.Types.Sites Sites { set; }
        bool TamperProofing { get; }
        string ProxyAutoConfigUrl { get; }
        bool ProxyAutoConfigPersist { get; }
        bool Suspended { get; }

        event VpndDisconnectedDelegate OnVpndDisconnected;

        void SetAllSitesDisconnected();
        List<DisconnectedGateway> PopDisconnectedSites();

        bool ArePrerequisitesFulfilled();

        bool IsLoggedInToGateway(string gatewayName);
    }
}
