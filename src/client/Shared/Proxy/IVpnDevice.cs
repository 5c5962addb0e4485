namespace Shared.Proxy;

/// <summary>
/// A VPN device running inside the client (proxy mode).
/// </summary>
public interface IVpnDevice
{
}
