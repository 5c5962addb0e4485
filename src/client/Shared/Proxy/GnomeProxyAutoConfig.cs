using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Proxy;

/// <summary>
/// The desktop's per-user proxy settings on Linux: GNOME's org.gnome.system.proxy through gsettings (mode auto with
/// autoconfig-url, manual with the http, https, ftp and socks hosts, or none; ignore-hosts). Without gsettings the
/// settings read as empty and nothing is written.
/// </summary>
public class GnomeProxyAutoConfig : IProxyAutoConfig
{
    private const string Schema = "org.gnome.system.proxy";
    private const int TimeoutMilliseconds = 5000;
    private static readonly string[] ManualSchemes = ["http", "https", "ftp", "socks"];
    private static readonly Regex Quoted = new(@"'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""");

    public OsProxyConfig GetOsProxyConfig()
    {
        // One line per key: "org.gnome.system.proxy.http host 'proxy.example.com'".
        var output = Run("list-recursively", Schema);
        if (output == null)
        {
            return new OsProxyConfig();
        }

        var values = output.Split('\n').Select(line => line.Split(' ', 3)).Where(parts => parts.Length == 3)
            .ToDictionary(parts => $"{parts[0]} {parts[1]}", parts => parts[2]);
        string Value(string schema, string key) => values.GetValueOrDefault($"{schema} {key}", "");
        var mode = Strings(Value(Schema, "mode")).FirstOrDefault();
        // In mode auto the manual hosts still set stay enabled beside the auto config URL, as other systems keep them.
        var manual = mode is "manual" or "auto"
            ? ManualSchemes.Select(scheme => (Scheme: scheme, Host: Strings(Value($"{Schema}.{scheme}", "host")).FirstOrDefault() ?? "",
                    Port: int.TryParse(Value($"{Schema}.{scheme}", "port"), out var port) ? port : 0))
                .Where(proxy => proxy.Host != "").ToList()
            : [];
        var http = manual.FirstOrDefault(proxy => proxy.Scheme == "http");
        return new OsProxyConfig
        {
            AutoConfigUrl = Strings(Value(Schema, "autoconfig-url")).FirstOrDefault() ?? "",
            IsAutoConfigUrlEnabled = mode == "auto",
            HttpProxy = new OsHttpProxy { IsEnabled = http.Host != null, Server = http.Host ?? "", Port = http.Port },
            TotalProxies = manual.Select(proxy => (proxy.Host, proxy.Port)).Distinct().Count(),
            ProxyOverride = string.Join(";", Strings(Value(Schema, "ignore-hosts")))
        };
    }

    /// <summary>Writes the mode, the auto config URL and the HTTP proxy; ignore-hosts is left as it is.</summary>
    public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
    {
        var mode = osProxyConfig.IsAutoConfigUrlEnabled ? "auto"
            : osProxyConfig.HttpProxy.IsEnabled || osProxyConfig.TotalProxies > 0 ? "manual" : "none";
        var written = Run("set", Schema, "autoconfig-url", Quote(osProxyConfig.AutoConfigUrl)) != null;
        if (written && osProxyConfig.HttpProxy.IsEnabled)
        {
            written = Run("set", $"{Schema}.http", "host", Quote(osProxyConfig.HttpProxy.Server)) != null &&
                      Run("set", $"{Schema}.http", "port", osProxyConfig.HttpProxy.Port.ToString()) != null;
        }

        if (written && Run("set", Schema, "mode", Quote(mode)) != null)
        {
            Log.Debug($"Per-user proxy settings: mode '{mode}', autoconfig-url '{osProxyConfig.AutoConfigUrl}'.");
        }
    }

    /// <summary>The strings of a gsettings value ('text', "text" or ['a', 'b']), unescaped.</summary>
    private static IEnumerable<string> Strings(string value) =>
        Quoted.Matches(value).Select(match =>
            Regex.Replace(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value, @"\\(.)", "$1"));

    private static string Quote(string text) => "'" + Regex.Replace(text, @"['\\]", @"\$0") + "'";

    /// <summary>gsettings' output, or null when it fails or is missing (logged).</summary>
    private static string? Run(params string[] args)
    {
        var info = new ProcessStartInfo("gsettings");
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        try
        {
            return ProcessExecution.RunProcessAndGetOutput("gsettings", "", info, TimeoutMilliseconds, false);
        }
        catch (Win32Exception e)
        {
            Log.Warn($"Cannot run gsettings ({e.Message}): the per-user proxy settings are not managed.");
            return null;
        }
    }
}
