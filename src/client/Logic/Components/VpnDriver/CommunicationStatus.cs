/*
 * VPN driver link state. Disconnected is 0, the default value, and Connected is 1.
 */
namespace Shared.Client.Logic.Components.VpnDriver
{
    public enum VpnDriverCommunicationStatus
    {
        Disconnected,
        Connected
    }
}
