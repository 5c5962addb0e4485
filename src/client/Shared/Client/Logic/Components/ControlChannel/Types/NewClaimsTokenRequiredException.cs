/*
 * Token exception signalling that a new claims token is required, passing message, cause and token
 * id to its base.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewClaimsTokenRequiredException : TokenException
{
    public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId)
        : base(message, innerException, tokenId)
    {
    }
}
