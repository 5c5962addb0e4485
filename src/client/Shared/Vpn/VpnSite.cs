using System.Collections.Generic;
using Shared.Client.Spa;

namespace Shared.Vpn;

/// <summary>
/// One site of a proxy deployment (part of the VpnDeployment JSON).
/// </summary>
public class VpnSite
{
    public string Name { get; set; }

    public string Ip4 { get; set; }

    public string Ip6 { get; set; }

    public List<string> Routes { get; set; } = new();

    public List<string> ExcludedRoutes { get; set; } = new();

    public List<VpnGateway> Gateways { get; set; } = new();

    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    public bool EntitlementBasedRouting { get; set; }
}
