using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// The Linux host: device id from the machine id, OS from os-release, the network interfaces, the log folder and the X idle time.
/// </summary>
public class LinuxSystemInformationProvider : ISystemInformationProvider
{
    private readonly string _logDirectory;

    public LinuxSystemInformationProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
        DeviceInfo = new DeviceInfo
        {
            DeviceId = ReadMachineId(),
            MachineName = Environment.MachineName,
            Platform = "linux"
        };
    }

    public DeviceInfo DeviceInfo { get; }

    public Os OsInformation
    {
        get
        {
            var release = ReadOsRelease();
            return new Os(release.GetValueOrDefault("NAME", "Linux"), "linux", release.GetValueOrDefault("VERSION_ID", Environment.OSVersion.Version.ToString()),
                "desktop", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), DeviceInfo.MachineName);
        }
    }

    public ComparableList GetMacAddresses() => DeviceClaimCollector.GetMacAddresses();

    public ComparableList GetFilteredMacAddresses() => DeviceClaimCollector.GetMacAddresses(GetFilteredNetworkInterfaces);

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    public IEnumerable<string> GetDnsSuffixes() =>
        GetFilteredNetworkInterfaces().Where(nic => nic.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown)
            .Select(nic => nic.GetIPProperties().DnsSuffix).Distinct();

    public bool IsAdmin() => Environment.IsPrivilegedProcess;

    /// <summary>Root (effective uid 0): device scripts are not run.</summary>
    public bool IsElevated() => Environment.IsPrivilegedProcess;

    /// <summary>Seconds since the user's last input on the X display; 0 without one.</summary>
    public int SystemIdleTime => X11IdleTime.Seconds();

    public string GetClientVersion() => ApplicationVersion.Current()?.Version ?? typeof(LinuxSystemInformationProvider).Assembly.GetName().Version!.ToString();

    /// <summary>The culture of the process as <c>en_us</c>; the C/POSIX locale (invariant culture) counts as en_us.</summary>
    public string GetLocale() =>
        CultureInfo.CurrentCulture.Name is { Length: > 0 } name ? name.Replace('-', '_').ToLowerInvariant() : "en_us";

    /// <summary>ufw or firewalld is on.</summary>
    public bool IsFirewallEnabled() =>
        File.Exists("/run/firewalld/firewalld.pid") ||
        File.Exists("/etc/ufw/ufw.conf") && File.ReadLines("/etc/ufw/ufw.conf").Any(line => line.Trim() == "ENABLED=yes");

    public ComparableDictionary GetCustomClaims() => new(new Dictionary<string, object>());

    public IEnumerable<(string path, string name)> GetLogPaths() => [(_logDirectory, "logs")];

    private static string ReadMachineId()
    {
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
            {
                return id;
            }
        }

        throw new InvalidOperationException("No machine id: neither /etc/machine-id nor /var/lib/dbus/machine-id exists.");
    }

    private static Dictionary<string, string> ReadOsRelease()
    {
        var path = File.Exists("/etc/os-release") ? "/etc/os-release" : "/usr/lib/os-release";
        if (!File.Exists(path))
        {
            return [];
        }

        return File.ReadLines(path)
            .Select(line => line.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0].Trim())
            .ToDictionary(group => group.Key, group => group.Last()[1].Trim().Trim('"'));
    }
}
