namespace Shared.Proxy;

/// <summary>
/// Used where the operating system's proxy settings are not managed: no settings, changes are ignored.
/// </summary>
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new();

    public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
    {
    }
}
