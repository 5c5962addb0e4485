/*
 * Raised for invalid device claims; it derives straight from Exception and holds no token id.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
