/*
 * Maps the VPN driver's JSON-RPC method names onto VpnDriverCommunication handlers; each method
 * only converts or unpacks its arguments and forwards them. pause and resume share one handler,
 * told apart by a boolean.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;
using StreamJsonRpc;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverRpcService
{
    private readonly VpnDriverCommunication vpnDriverCommunication;

    public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication) => this.vpnDriverCommunication = vpnDriverCommunication;

    [JsonRpcMethod("error")]
    public void Error(int code, string message) => vpnDriverCommunication.HandleError((VpnErrorCode)code, message);

    [JsonRpcMethod("status")]
    public void Status(string id, Dictionary<string, SiteStatus> sites, string ip4 = null, string ip6 = null)
    {
        // The id argument is accepted but not forwarded; only the site map and the optional
        // addresses reach the handler.
        vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4, ip6);
    }

    [JsonRpcMethod("log")]
    public void Log(string message) => vpnDriverCommunication.HandleOnLogDelegate(message);

    /// <summary>
    /// Single-object deserialization binds the whole params object to VpnSendToContract instead of
    /// matching named arguments.
    /// </summary>
    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendToMessage(VpnSendToContract contract)
    {
        vpnDriverCommunication.HandleOnSendToMessage(contract.id, contract.siteId, contract.message);
    }

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string siteId) => vpnDriverCommunication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("pause")]
    public void Pause() => vpnDriverCommunication.HandlePauseResume(true);

    [JsonRpcMethod("resume")]
    public void Resume() => vpnDriverCommunication.HandlePauseResume(false);

    [JsonRpcMethod("network-idle-status")]
    public void NetworkIdleStatus(uint idle) => vpnDriverCommunication.HandleNetworkIdleStatus(idle);

    /// <summary>
    /// Hello is the function to initiate a new connection with the VPN driver
    /// </summary>
    [JsonRpcMethod("hello")]
    public void Hello() => vpnDriverCommunication.HandleHello();
}
