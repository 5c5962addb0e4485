// Stand-in for the VPN driver service ("vpnd") and the gateways' control channel, written from the client's callers:
// what the stand-in currently holds for one deployed site, as the tests can read it.
namespace Vpnd;

/// <param name="Name">The site name (SiteConfig site "name", the key of the "status" sites).</param>
/// <param name="Status">"pending", "up" or "disconnected", as last pushed in "status".</param>
/// <param name="Gateway">The gateway the site is "connected" to (its "id" in the SiteConfig = GatewayInfo.Name).</param>
/// <param name="Ip4">The site's "allocated-ipv4".</param>
/// <param name="LoggedIn">True once the client's control channel "login" on that gateway succeeded.</param>
public sealed record VpndSite(string Name, string Status, string? Gateway, string? Ip4, bool LoggedIn);
