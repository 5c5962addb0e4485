/*
 * Declares a gateway contract that carries a settable integer version.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public interface IGatewayContract
    {
        int Version { get; set; }
    }
}
