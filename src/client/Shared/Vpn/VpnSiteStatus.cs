namespace Shared.Vpn;

/// <summary>
/// State of a proxy site's tunnel: down, tunnel open, gateway ready.
/// </summary>
public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
