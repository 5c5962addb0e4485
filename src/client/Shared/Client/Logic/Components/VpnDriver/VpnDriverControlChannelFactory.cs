using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Creates the control channel of a site, carried through the VPN driver's "send-to" messages.
/// </summary>
public class VpnDriverControlChannelFactory : ITextMessageCommunicationFactory
{
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;

    public VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication vpnDriverCommunication)
    {
        _vpnDriverCommunication = vpnDriverCommunication;
    }

    public ITextMessageCommunication CreateTextMessageCommunication(string siteId)
    {
        if (!_vpnDriverCommunication.Connected)
        {
            throw new IOException($"'{siteId}': not connected to the VPN driver.");
        }

        return new VpnDriverControlChannel(_vpnDriverCommunication, siteId);
    }
}
