using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Collects what the UI shows of a session: user, VPN addresses, suspension, sites and entitlements.
/// </summary>
public class SessionDetailsHandler
{
    public SessionDetailsContract SessionDetails { get; private set; } = new();

    public List<Site> Sites { get; private set; } = [];

    public List<SiteEntitlements> SiteEntitlements { get; private set; } = [];

    private List<string> _fallbackSites = [];
    private List<string> _unreachableSites = [];

    public event System.Action? OnSessionDetailsUpdated;

    /// <summary>Raised with the fallback sites, now or before, and the unreachable sites when they change.</summary>
    public event System.Action<List<string>, List<string>>? OnSitesUnreachableUpdated;

    public event System.Action? OnWebStatusUpdated;

    public void OnNewClaimsToken(AuthenticationData authenticationData)
    {
        SessionDetails.Username = authenticationData.ClaimsToken?.Info.Username;
        NotifySessionDetailsUpdated();
    }

    public void OnClaimsTokenExpired() => NotifySessionDetailsUpdated();

    public Task OnNewEntitlementTokensAsync(AuthorizationData authorizationData)
    {
        SiteEntitlements = authorizationData.SiteEntitlements ?? [];
        SessionDetails.RingfenceEnabled = authorizationData.RingfenceRules?.Count > 0;
        SessionDetails.DeviceProxyEnabled = !string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl);
        NotifySessionDetailsUpdated();
        return Task.CompletedTask;
    }

    public void OnVpnStatusUpdated(bool connected, string ip4, string ip6)
    {
        SessionDetails.Connected = connected;
        SessionDetails.Ip4 = ip4;
        SessionDetails.Ip6 = ip6;
        NotifySessionDetailsUpdated();
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        NotifySessionDetailsUpdated();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        NotifySessionDetailsUpdated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        NotifySessionDetailsUpdated();
    }

    public void UpdateSites(List<Site>? sites)
    {
        var newSites = sites ?? [];
        var sitesChanged = newSites.ToJson() != Sites.ToJson();
        Sites = newSites;

        var unreachableSites = newSites.Where(site => site.Unreachable).Select(site => site.Name).ToList();
        // Sites that hold entitlements whose primary site cannot be reached serve as their fallback.
        var fallbackSites = SiteEntitlements
            .Where(siteEntitlements => siteEntitlements.Entitlements.Any(entitlement =>
                entitlement.PrimarySite != null && entitlement.PrimarySite != siteEntitlements.Name &&
                unreachableSites.Contains(entitlement.PrimarySite)))
            .Select(siteEntitlements => siteEntitlements.Name)
            .ToList();

        if (!unreachableSites.SequenceEqual(_unreachableSites) || !fallbackSites.SequenceEqual(_fallbackSites))
        {
            // The sites that were fallbacks are told as well, so that they stop serving a site that is back.
            var toldSites = _fallbackSites.Union(fallbackSites).ToList();
            _unreachableSites = unreachableSites;
            _fallbackSites = fallbackSites;
            OnSitesUnreachableUpdated?.Invoke(toldSites, unreachableSites);
        }

        if (sitesChanged)
        {
            NotifySessionDetailsUpdated();
        }
    }

    /// <summary>
    /// Forgets the details of the session after a logout; whether the portal banner was shown is kept.
    /// </summary>
    public void CleanUp()
    {
        SessionDetails = new SessionDetailsContract { PortalBannerShown = SessionDetails.PortalBannerShown };
        Sites = [];
        SiteEntitlements = [];
        NotifySessionDetailsUpdated();
    }

    public List<EntitlementDataContract> GetEntitlementsContracts() =>
        SiteEntitlements.SelectMany(siteEntitlements => siteEntitlements.Entitlements.Select(entitlement =>
                new EntitlementDataContract
                {
                    Name = entitlement.Name,
                    Site = siteEntitlements.Name,
                    PrimarySite = entitlement.PrimarySite
                }))
            .ToList();

    private void NotifySessionDetailsUpdated()
    {
        OnSessionDetailsUpdated?.Invoke();
        OnWebStatusUpdated?.Invoke();
    }
}
