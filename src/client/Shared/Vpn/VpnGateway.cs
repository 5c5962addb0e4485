using System;
using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// One gateway of a proxy site (part of the VpnDeployment JSON).
/// </summary>
public class VpnGateway
{
    public string Id { get; set; }

    public string Hostname { get; set; }

    public int Port { get; set; } = 443;

    /// <summary>"tls", "dtls" or "quic".</summary>
    public string Protocol { get; set; }

    public int Weight { get; set; }

    // Runtime state only, kept out of the JSON so that deployments compare by their configuration.
    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; }

    [JsonIgnore]
    public DateTime DeadAt { get; set; }
}
