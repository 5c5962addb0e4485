using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// Translates the proxy device's site status into the form the VPN driver reports it in.
/// </summary>
public static class SiteConfigToDeploy
{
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
