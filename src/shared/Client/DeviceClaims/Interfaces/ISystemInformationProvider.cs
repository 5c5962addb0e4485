using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface ISystemInformationProvider
{
    public DeviceInfo DeviceInfo { get; }

    public ComparableList GetMacAddresses();

    public ComparableList GetFilteredMacAddresses();

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    public IEnumerable<string> GetDnsSuffixes();

    public bool IsAdmin();

    public bool IsElevated() => false;

    public string GetClientVersion();

    public string GetLocale();

    public Os OsInformation { get; }

    public IEnumerable<(string source, string name)> GetCustomSystemInformation(IEnumerable<Uri> dnsAddressesToResolve) => [];

    public bool IsFirewallEnabled();

    public ComparableDictionary GetCustomClaims();

    public bool IsMultiUser() => false;

    public bool IsAlwaysOn() => false;

    public string GetCurrentUser() => string.Empty;

    public int SystemIdleTime { get => 0; set { } }

    public void SetWebInformation(string locale, string osName, string deviceId, object browser)
    {
    }

    public IEnumerable<FileInfo> GetConfigFiles() => [];
    public IEnumerable<(string path, string name)> GetLogPaths() => throw new NotImplementedException();

    public T RunAsClient<T>(Func<T> func) => func();
}

public static class Extension
{
    public static IEnumerable<string> GetFilteredDnsSuffixes(this ISystemInformationProvider provider)
    {
        return provider.GetDnsSuffixes().Where(x => !string.IsNullOrEmpty(x) && x != ".");
    }

    private static bool IsProxyEnabled()
        {
            try
            {
                var testUri = new Uri("http://www.proxycheck.example");
                var proxy = WebRequest.DefaultWebProxy;
                var connectionUri = proxy?.GetProxy(testUri);
                return connectionUri != testUri && connectionUri != null;
            }
            catch (Exception e)
            {
                Log.Info("Failed to get proxy info. " + e.Message);
                return false;
            }
        }


    public static LoggableSystemInfoContract GetLoggableSystemInfoContract(this ISystemInformationProvider provider)
    {
        return new LoggableSystemInfoContract
        {
            Os = provider.OsInformation,
            Username = provider.GetCurrentUser(),
            IsAdmin = provider.IsAdmin(),
            IsElevated = provider.IsElevated(),
            ClientVersion = provider.GetClientVersion(),
            Locale = provider.GetLocale(),
            IsMultiUser = provider.IsMultiUser(),
            IsAlwaysOn = provider.IsAlwaysOn(),
            CustomClaims = provider.GetCustomClaims(),
            IsFirewallEnabled = provider.IsFirewallEnabled(),
            ProxyEnabled = IsProxyEnabled()
        };
    }
}

public class LoggableSystemInfoContract
{
    public Os Os { get; init; }
    public string Username { get; init; }
    public bool IsAdmin { get; init; }
    public bool IsElevated { get; init; }
    public string ClientVersion { get; init; }
    public string Locale { get; init; }
    public bool IsMultiUser { get; init; }
    public bool IsAlwaysOn { get; init; }
    public Dictionary<string, object> CustomClaims { get; init; }
    public bool IsFirewallEnabled { get; init; }
    public bool ProxyEnabled { get; init; }
}

public class DeviceInfo
{
    public string DeviceId;
    public string MachineName;
    public string Platform;
}
