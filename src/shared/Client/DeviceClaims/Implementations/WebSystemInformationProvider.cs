using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations;

public class WebSystemInformationProvider : ISystemInformationProvider
{
    public WebSystemInformationProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
        DeviceInfo = new DeviceInfo()
        {
            MachineName = Environment.MachineName,
            Platform = "web"
        };
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation
    {
        get
        {
            var family = ParseFamily(_osName);
            return new Os(_osName, family, "unknown", _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
        }
    }

    public ComparableList GetMacAddresses() => new();

    public ComparableList GetFilteredMacAddresses() => GetMacAddresses();

    public IEnumerable<System.Net.NetworkInformation.NetworkInterface> GetFilteredNetworkInterfaces() => [];

    public IEnumerable<string> GetDnsSuffixes() => [];

    public string GetClientVersion()
    {
        return ApplicationVersion.Current().Version;
    }
    public ComparableDictionary GetCustomClaims()
    {
        return new ComparableDictionary(new Dictionary<string, dynamic>
        {
            {"browser", _browser}
        });
    }

    private static string ParseFamily(string osName)
    {
        var lowered = osName?.ToLower();
        if (lowered == null)
        {
            return "";
        }

        if (lowered.Contains("ubuntu") || lowered.Contains("fedora") || lowered.Contains("centos"))
        {
            return "linux";
        }

        if (lowered.Contains("macos"))
        {
            return "macOS";
        }

        return lowered.Contains("windows") ? "windows" : lowered;
    }

    public string GetLocale()
    {
        return _locale;
    }

    public bool IsAdmin()
    {
        return false;
    }

    public bool IsFirewallEnabled()
    {
        return false;
    }
    private string _logDirectory;
    private string _locale;
    private string _osName;
    private BrowserInformation _browser;

    public void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
        _locale = locale.ToLower();
        _osName = osName;
        DeviceInfo.DeviceId = deviceId;
        _browser = (BrowserInformation)browser;

        if (_browser != null)
        {
            Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                     $"Web Engine: {_browser.Engine}, " +
                     $"TimeZone: {_browser.TimeZone}, " +
                     $"DeviceType: {_browser.DeviceType}, " +
                     $"CPUArch: {_browser.CpuArch}, " +
                     $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                     $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                     $"Nr. of Plugins: {_browser.Plugins?.Length}");
        }
    }
    public IEnumerable<(string path, string name)> GetLogPaths()
    {
        return
        [
            (Path.Combine(_logDirectory, "application"),"application"),
            (Path.Combine(_logDirectory, "driver"), "driver")
        ];
    }
}
