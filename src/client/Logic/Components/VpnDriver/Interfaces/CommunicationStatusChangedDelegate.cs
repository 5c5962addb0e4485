/*
 * Callback signatures for VPN driver communication: status changes, connection flag changes, and
 * control channel errors or messages tied to a site id, with messages typed as object.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

    public delegate void ConnectionChangedDelegate(bool connected);

    public delegate void ControlChannelErrorReceivedDelegate(string siteId);

    public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
}
