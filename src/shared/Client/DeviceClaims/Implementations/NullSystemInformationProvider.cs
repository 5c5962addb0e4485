using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Version = System.Version;

namespace Shared.Client.DeviceClaims.Implementations;

public class NullSystemInformationProvider : ISystemInformationProvider
{
    private readonly string _deviceId = Guid.NewGuid().ToString();

    public Os OsInformation
    {
        get
        {
            var name = PlatformInformation.PrintOs();
            var family = name;
            var version = "x";
            var type = "desktop";
            var architecture = "x64";
            var hostname = DeviceInfo.MachineName;
            
            return new Os(name, family, version, type, architecture, hostname);
        }
    }

    public DeviceInfo DeviceInfo => new()
    {
        DeviceId = _deviceId,
        MachineName = null,
        Platform = "all"
    };
    public bool IsAdmin()
    {
        return false;
    }

    public string GetClientVersion()
    {
        return "1.0";
    }

    public string GetLocale()
    {
        return "en_us";
    }
    public ComparableDictionary GetCustomClaims()
    {
        return new ComparableDictionary(new Dictionary<string, dynamic>
                                                      {
                                                          {"custom", "custom1"}
                                                      });
    }
    
    public ComparableList GetMacAddresses() => new();

    public ComparableList GetFilteredMacAddresses() => GetMacAddresses();

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => [];
    public IEnumerable<string> GetDnsSuffixes() => [];

    public bool IsFirewallEnabled()
    {
        return false;
    }
}
