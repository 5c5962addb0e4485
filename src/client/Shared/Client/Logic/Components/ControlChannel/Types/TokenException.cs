using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway rejected a token; <see cref="TokenId"/> names it.
/// </summary>
public abstract class TokenException : Exception
{
    protected TokenException(string message, Exception innerException, string tokenId)
        : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
