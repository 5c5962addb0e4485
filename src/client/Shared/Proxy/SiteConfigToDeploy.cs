using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Translates the site configuration into the proxy device's deployment, and the device's site status into the form
/// the VPN driver reports it in.
/// </summary>
public static class SiteConfigToDeploy
{
    /// <summary>
    /// The site configuration as the JSON deployment that <see cref="ProxyVpnDevice.Deploy"/> reads.
    /// </summary>
    /// <exception cref="UriFormatException">A gateway address is not <c>host[:port]</c>.</exception>
    public static string ToDeploymentJson(SiteConfig siteConfig)
    {
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = site.AllocatedIpv4,
                Ip6 = site.AllocatedIpv6,
                Routes = site.Routes ?? new List<string>(),
                ExcludedRoutes = site.ExcludedRoutes ?? new List<string>(),
                Gateways = site.Gateways.Select(ToVpnGateway).ToList(),
                SpaConfigWithMode = site.Spa,
                EntitlementBasedRouting = site.EntitlementBasedRouting
            }).ToList(),
            ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigPersist
        }.ToJson();
    }

    private static VpnGateway ToVpnGateway(Gateway gateway)
    {
        var address = new Uri("tls://" + gateway.Address); // host[:port], IPv6 in brackets
        return new VpnGateway
        {
            Id = gateway.Id,
            Hostname = address.DnsSafeHost,
            Port = address.Port > 0 ? address.Port : 443,
            Protocol = gateway.Protocol,
            Weight = gateway.Weight
        };
    }

    /// <summary>
    /// The status of one proxy site in the form the VPN driver reports it.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId,
        string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                Status = status switch
                {
                    VpnSiteStatus.Up => "up",
                    VpnSiteStatus.Connected => "connected",
                    _ => "disconnected"
                },
                GatewayName = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                VpnErrorCode = vpnErrorCode
            }
        };
    }
}
