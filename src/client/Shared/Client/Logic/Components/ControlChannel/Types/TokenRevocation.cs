using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class TokenRevocation : ITokenAction
{
    public TokenRevocation(string tokenId, string reason, int timeLeft)
    {
        TokenId = tokenId;
        Reason = reason;
        TimeLeft = timeLeft;
    }

    public ControlChannelType Type => ControlChannelType.Revocation;

    public string TokenId { get; }

    public string Reason { get; }

    /// <summary>Seconds left before the token stops being accepted.</summary>
    public int TimeLeft { get; }

    public override string ToString()
    {
        return $@"[TokenRevocation: TokenId '{TokenId}', Reason '{Reason}', TimeLeft {TimeLeft}]";
    }
}
