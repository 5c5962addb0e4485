using System;
using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// The operating system's proxy settings.
/// </summary>
public class OsProxyConfig
{
    private const int PacDownloadTimeoutSeconds = 10;

    public string AutoConfigUrl { get; set; } = string.Empty;

    public bool IsAutoConfigUrlEnabled { get; set; }

    public OsHttpProxy HttpProxy { get; set; } = new();

    /// <summary>Number of proxy servers configured (HTTP, HTTPS, ...).</summary>
    public int TotalProxies { get; set; }

    /// <summary>Hosts that bypass the proxy, ';' separated ("&lt;local&gt;" for local addresses).</summary>
    public string ProxyOverride { get; set; } = string.Empty;

    /// <summary>
    /// Downloads the PAC script of the auto config URL when one is enabled, otherwise returns an empty string.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return string.Empty;
        }

        try
        {
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(PacDownloadTimeoutSeconds);
            return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or InvalidOperationException
                                      or System.Threading.Tasks.TaskCanceledException or UriFormatException)
        {
            Log.Warn($"Failed to download the proxy auto config script from '{AutoConfigUrl}': {e.Message}");
            return string.Empty;
        }
    }
}
