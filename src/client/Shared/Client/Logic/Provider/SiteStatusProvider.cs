using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Builds the VPN driver's site configuration from the entitlement tokens and the certificates, and holds the
    /// site statuses the driver reports. The configuration stays the same instance until its content changes, so
    /// the driver is only redeployed on real changes.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider
    {
        private const string SpaModeNone = "none";
        private const string SpaModeUdpTcp = "udp-tcp";

        private readonly TokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly object _lock = new();

        private Components.Sites.Types.Sites _sites = new();
        private bool _sitesChanged;
        private string _siteConfigJson;

        public SiteStatusProvider(TokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;

            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
            _tokenProvider.OnGatewaysUpdated += UpdateSiteConfig;
            _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
            _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
        }

        public event SiteConfigUpdated OnSiteConfigUpdated;

        public event VpndDisconnectedDelegate OnVpndDisconnected;

        public SiteConfig SiteConfig { get; private set; }

        public Components.Sites.Types.Sites Sites
        {
            set
            {
                List<string> disconnectedSiteIds;
                lock (_lock)
                {
                    var sites = value ?? new Components.Sites.Types.Sites();
                    disconnectedSiteIds = sites.Statuses
                        .Where(pair => pair.Value.SiteState == SiteState.Disconnected && WasNotDisconnected(_sites, pair.Key))
                        .Select(pair => pair.Key)
                        .ToList();
                    _sites = sites;
                    _sitesChanged = true;
                }

                NotifyDisconnected(disconnectedSiteIds);
            }
        }

        public bool TamperProofing => false;

        public string ProxyAutoConfigUrl => _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl;

        public bool ProxyAutoConfigPersist => _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false;

        /// <summary>
        /// While suspended (trusted network, user request) no sites are deployed.
        /// </summary>
        public bool Suspended { get; set; }

        /// <summary>
        /// Builds the site configuration from the current tokens and certificates and publishes it when its
        /// content differs from the current one.
        /// </summary>
        public void UpdateSiteConfig()
        {
            SiteConfig siteConfig;
            lock (_lock)
            {
                var tokens = Suspended
                    ? new List<EntitlementToken>()
                    : _tokenProvider.AuthorizationData?.Tokens ?? new List<EntitlementToken>();
                var sites = tokens.Select(token => SiteParser.CreateSite(token, CreateSpa(token))).ToList();

                siteConfig = new SiteConfig(sites, _certificateProvider.VpnCertificate,
                    _certificateProvider.CaCertificate, ProxyAutoConfigUrl, ProxyAutoConfigPersist);

                var siteConfigJson = siteConfig.ToJson();
                if (SiteConfig != null && siteConfigJson == _siteConfigJson)
                {
                    return;
                }

                SiteConfig = siteConfig;
                _siteConfigJson = siteConfigJson;
            }

            Log.Info($"Site configuration updated: {siteConfig}.");
            OnSiteConfigUpdated?.Invoke(siteConfig);
        }

        /// <summary>
        /// Returns the current site statuses and whether they changed since the last call.
        /// </summary>
        public bool GetSitesOnChange(out Components.Sites.Types.Sites sites)
        {
            lock (_lock)
            {
                sites = _sites;
                var changed = _sitesChanged;
                _sitesChanged = false;
                return changed;
            }
        }

        public void SetAllSitesDisconnected()
        {
            List<string> disconnectedSiteIds;
            lock (_lock)
            {
                disconnectedSiteIds = _sites.Statuses
                    .Where(pair => pair.Value.SiteState != SiteState.Disconnected)
                    .Select(pair => pair.Key)
                    .ToList();

                var statuses = _sites.Statuses.ToDictionary(pair => pair.Key, pair => new SiteStatus
                {
                    Status = "disconnected",
                    GatewayName = pair.Value.GatewayName
                });
                _sites = new Components.Sites.Types.Sites(statuses);
                _sitesChanged = true;
            }

            NotifyDisconnected(disconnectedSiteIds);
        }

        /// <summary>
        /// Gateways the driver should drop. Nothing in the client asks for that, so the list is always empty.
        /// </summary>
        public List<DisconnectedGateway> PopDisconnectedSites() => new();

        public bool ArePrerequisitesFulfilled()
        {
            return !Suspended
                   && SiteConfig != null
                   && _certificateProvider.VpnCertificate != null
                   && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                   && _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired;
        }

        public bool IsLoggedInToGateway(string gatewayName)
        {
            lock (_lock)
            {
                return _sites.Statuses.Values.Any(status =>
                    status.GatewayName == gatewayName && status.SiteState == SiteState.Up);
            }
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _tokenProvider.OnGatewaysUpdated -= UpdateSiteConfig;
            _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
            _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
        }

        private SpaConfigWithMode CreateSpa(EntitlementToken token)
        {
            var spa = _certificateProvider.GetSpa(token);
            return new SpaConfigWithMode(spa, string.IsNullOrEmpty(spa?.Key) ? SpaModeNone : SpaModeUdpTcp);
        }

        private static bool WasNotDisconnected(Components.Sites.Types.Sites sites, string siteId)
        {
            return sites.Statuses.TryGetValue(siteId, out var status) && status.SiteState != SiteState.Disconnected;
        }

        private void NotifyDisconnected(List<string> siteIds)
        {
            foreach (var siteId in siteIds)
            {
                Log.Debug($"Site '{siteId}' is disconnected.");
                OnVpndDisconnected?.Invoke(siteId);
            }
        }

        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            UpdateSiteConfig();
            return Task.CompletedTask;
        }
    }
}
