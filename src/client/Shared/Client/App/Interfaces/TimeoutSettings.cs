using System.Text.Json.Serialization;

namespace Shared.Client.App.Interfaces;

public class TimeoutSettings
{
    /// <summary>Sleep between two business logic loops, in milliseconds.</summary>
    [JsonPropertyName("LogicTimeout")]
    public int LogicTimeout { get; set; } = 100;

    /// <summary>Timeout of a controller connection (connect, then each read), in seconds.</summary>
    [JsonPropertyName("ConnectionTimeout")]
    public int ConnectionTimeout { get; set; } = 15;

    /// <summary>Time a logged in session shows 'connecting' before the site status is shown, in seconds.</summary>
    [JsonPropertyName("ConnectingStatusTimeout")]
    public int ConnectingStatusTimeout { get; set; } = 30;

    /// <summary>Timeout of a device script, in milliseconds.</summary>
    [JsonPropertyName("RunScriptTimeout")]
    public int RunScriptTimeout { get; set; } = 10000;

    /// <summary>Time to wait for the sites to log out, in milliseconds.</summary>
    [JsonPropertyName("LogoutTimeout")]
    public int LogoutTimeout { get; set; } = 5000;

    /// <summary>Interval between two device claims updates, in seconds.</summary>
    [JsonPropertyName("DeviceClaimsUpdateFrequency")]
    public int DeviceClaimsUpdateFrequency { get; set; } = 300;
}
