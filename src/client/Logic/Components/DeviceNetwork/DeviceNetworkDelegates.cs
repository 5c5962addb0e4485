/*
 * Parameterless callback signatures for IP address change, resume and suspend notifications.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public delegate void IpAddressChange();

    public delegate void Resume();

    public delegate void Suspend();
}
