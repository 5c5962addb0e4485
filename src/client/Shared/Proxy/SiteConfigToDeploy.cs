using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Translates between the VPN driver's site configuration/status and the proxy device's deployment/status.
/// </summary>
public static class SiteConfigToDeploy
{
    private const int DefaultGatewayPort = 443;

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

    /// <summary>
    /// The VpnDeployment JSON of a site configuration.
    /// </summary>
    public static string ToDeploymentJson(SiteConfig siteConfig)
    {
        var deployment = new VpnDeployment
        {
            Sites = siteConfig.Sites.Select(ToVpnSite).ToList(),
            ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigPersist
        };

        return deployment.ToJson();
    }

    private static VpnSite ToVpnSite(Site site) => new()
    {
        Name = site.Name,
        Ip4 = site.AllocatedIpv4,
        Ip6 = site.AllocatedIpv6,
        Routes = site.Routes,
        ExcludedRoutes = site.ExcludedRoutes,
        Gateways = site.Gateways.Select(ToVpnGateway).ToList(),
        SpaConfigWithMode = site.Spa,
        EntitlementBasedRouting = site.EntitlementBasedRouting
    };

    private static VpnGateway ToVpnGateway(Gateway gateway)
    {
        var (hostname, port) = SplitAddress(gateway.Address);
        return new VpnGateway
        {
            Id = gateway.Id,
            Hostname = hostname,
            Port = port,
            Protocol = gateway.Protocol,
            Weight = gateway.Weight
        };
    }

    /// <summary>
    /// Splits "host", "host:port", "[ipv6]" or "[ipv6]:port"; a bare IPv6 address has no port.
    /// </summary>
    private static (string Host, int Port) SplitAddress(string address)
    {
        if (address.StartsWith('['))
        {
            var end = address.IndexOf(']');
            if (end > 0)
            {
                var host = address.Substring(1, end - 1);
                var rest = address[(end + 1)..];
                return rest.StartsWith(':') && int.TryParse(rest[1..], out var v6Port)
                    ? (host, v6Port)
                    : (host, DefaultGatewayPort);
            }
        }

        var colon = address.IndexOf(':');
        if (colon > 0 && colon == address.LastIndexOf(':') && int.TryParse(address[(colon + 1)..], out var port))
        {
            return (address[..colon], port);
        }

        return (address, DefaultGatewayPort);
    }
}
