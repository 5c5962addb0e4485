using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved : IControlChannelAction
{
    public SessionRemoved(string reason)
    {
        Reason = reason;
    }

    public ControlChannelType Type => ControlChannelType.SessionRemoved;

    public string Reason { get; }

    public override string ToString()
    {
        return $@"[SessionRemoved: Reason '{Reason}']";
    }
}
