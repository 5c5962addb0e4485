using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// The whole deployment sent to the VPN driver ("deploy").
    /// </summary>
    public class SiteConfig
    {
        public SiteConfig(List<Site> sites, string certificate, string caCertificate, string proxyAutoConfigUrl,
            bool proxyAutoConfigPersist)
        {
            Sites = sites;
            Certificate = certificate;
            CaCertificate = caCertificate;
            ProxyAutoConfigUrl = proxyAutoConfigUrl;
            ProxyAutoConfigPersist = proxyAutoConfigPersist;
        }

        [JsonPropertyName("id")]
        public string Id => ClientConstants.SiteConfigStaticId;

        [JsonPropertyName("sites")]
        public List<Site> Sites { get; }

        /// <summary>The VPN client certificate (PKCS#12).</summary>
        [JsonPropertyName("p12")]
        public string Certificate { get; }

        [JsonPropertyName("ca")]
        public string CaCertificate { get; }

        [JsonPropertyName("proxy-auto-config-url")]
        public string ProxyAutoConfigUrl { get; }

        [JsonPropertyName("proxy-auto-config-persist")]
        public bool ProxyAutoConfigPersist { get; }

        public override string ToString() =>
            $"[SiteConfig: Sites [{string.Join(", ", Sites.Select(site => site.ToString()))}]]";
    }
}
