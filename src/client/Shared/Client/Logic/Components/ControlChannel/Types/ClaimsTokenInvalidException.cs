/*
 * Token exception for a claims token judged invalid, passing message, cause and token id to its
 * base.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class ClaimsTokenInvalidException : TokenException
{
    public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId)
        : base(message, innerException, tokenId)
    {
    }
}
