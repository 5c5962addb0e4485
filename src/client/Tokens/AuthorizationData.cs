using System.Collections.Generic;
using System.Text.Json;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    public class AuthorizationData
    {
        public List<EntitlementToken> Tokens { get; set; } = new();

        /// <summary>
        /// The entitlements of every entitlement token, one entry per site.
        /// </summary>
        public List<SiteEntitlements> SiteEntitlements { get; set; } = new();

        /// <summary>
        /// A new claims token, when the controller issued one together with the entitlement tokens.
        /// </summary>
        public ClaimsToken? ClaimsToken { get; set; }

        public string? MessageOfTheDay { get; set; }

        public ControllerDefinedClientSettings? ClientSettings { get; set; }

        public ProfileSettingsContract? ProfileSettings { get; set; }

        public List<JsonElement>? RingfenceRules { get; set; }

        public string? ProxyAutoConfigUrl { get; set; }

        public bool ProxyAutoConfigPersist { get; set; }

        public string? TrustedNetworkCheckDnsSuffix { get; set; }

        public string? HelpUrl { get; set; }

        public string? ClientUpdateUrl { get; set; }

        public bool ForceClientUpdate { get; set; }
    }
}
