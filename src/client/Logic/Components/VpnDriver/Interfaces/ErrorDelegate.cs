/*
 * Error callback carrying a VpnErrorCode and a message string.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void ErrorDelegate(VpnErrorCode code, string message);
}
