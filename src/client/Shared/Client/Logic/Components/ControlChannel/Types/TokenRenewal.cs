using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRenewal : ITokenAction
{
    public TokenRenewal(string tokenId, int timeLeft)
    {
        TokenId = tokenId;
        TimeLeft = timeLeft;
    }

    public ControlChannelType Type => ControlChannelType.Renewal;

    public string TokenId { get; }

    /// <summary>Seconds left before the token must be renewed.</summary>
    public int TimeLeft { get; }

    public override string ToString()
    {
        return $@"[TokenRenewal: TokenId '{TokenId}', TimeLeft {TimeLeft}]";
    }
}
