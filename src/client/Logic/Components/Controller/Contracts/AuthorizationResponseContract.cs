using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.App;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class AuthorizationResponseContract
    {
        [JsonPropertyName("entitlementTokens")]
        public List<string>? EntitlementTokens { get; set; }

        [JsonPropertyName("claimsToken")]
        public string? ClaimsToken { get; set; }

        [JsonPropertyName("messageOfTheDay")]
        public string? MessageOfTheDay { get; set; }

        [JsonPropertyName("clientSettings")]
        public ControllerDefinedClientSettings? ClientSettings { get; set; }

        [JsonPropertyName("profileSettings")]
        public ProfileSettingsContract? ProfileSettings { get; set; }

        [JsonPropertyName("ringfenceRules")]
        public List<JsonElement>? RingfenceRules { get; set; }

        [JsonPropertyName("proxyAutoConfigUrl")]
        public string? ProxyAutoConfigUrl { get; set; }

        [JsonPropertyName("proxyAutoConfigPersist")]
        public bool ProxyAutoConfigPersist { get; set; }

        [JsonPropertyName("trustedNetworkCheckDnsSuffix")]
        public string? TrustedNetworkCheckDnsSuffix { get; set; }

        [JsonPropertyName("helpUrl")]
        public string? HelpUrl { get; set; }

        [JsonPropertyName("clientUpdateUrl")]
        public string? ClientUpdateUrl { get; set; }

        [JsonPropertyName("forceClientUpdate")]
        public bool ForceClientUpdate { get; set; }
    }
}
