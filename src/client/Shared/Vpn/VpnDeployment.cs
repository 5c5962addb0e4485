using System.Collections.Generic;
using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// The sites to deploy in proxy mode, exchanged as JSON (camelCase).
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();

    public List<string>? DnsServers { get; set; }

    public List<string>? SearchDomains { get; set; }

    public string ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// Deployments are equal when their content is.
    /// </summary>
    public override bool Equals(object? obj) => obj is VpnDeployment other && this.ToJson() == other.ToJson();

    public override int GetHashCode() => this.ToJson().GetHashCode();
}
