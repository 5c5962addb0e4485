using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy;

/// <summary>
/// A VPN device running inside the client (proxy mode): deploys the sites and carries their control channels.
/// </summary>
public interface IVpnDevice
{
    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    string Ip4 { get; }

    string Ip6 { get; }

    void Connect();

    /// <summary>
    /// Deploys the sites of a VpnDeployment JSON with the client certificate (PKCS#12) and the CA certificate.
    /// </summary>
    void Deploy(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    void Logout(bool undeploy = true);
}
