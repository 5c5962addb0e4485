using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyReason : IRemedyControlChannelAction
{
    public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public ControlChannelType Type => ControlChannelType.Reason;
    public string Message { get; }

    public RemedyProperties RemedyProperties { get; }

    public string ActionIdentifier { get; }
    public string GroupId { get; }

    public override string ToString()
    {
        return $@"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
