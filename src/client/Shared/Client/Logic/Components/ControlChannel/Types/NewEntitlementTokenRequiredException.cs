/*
 * Token exception signalling that a new entitlement token is required, passing message, cause and
 * token id to its base.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class NewEntitlementTokenRequiredException : TokenException
{
    public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId)
        : base(message, innerException, tokenId)
    {
    }
}
