namespace Shared.Proxy;

/// <summary>
/// The HTTP proxy server of the operating system's proxy settings.
/// </summary>
public class OsHttpProxy
{
    public bool IsEnabled { get; set; }

    public string Server { get; set; } = string.Empty;

    public int Port { get; set; }
}
