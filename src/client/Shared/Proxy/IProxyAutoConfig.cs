namespace Shared.Proxy;

/// <summary>
/// Reads and writes the operating system's (per-user) proxy settings.
/// </summary>
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();

    void SetOsProxyConfig(OsProxyConfig osProxyConfig);
}
