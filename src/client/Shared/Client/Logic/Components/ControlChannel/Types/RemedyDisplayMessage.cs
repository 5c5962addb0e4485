/*
 * Remedy action that carries a message to show, with an action identifier and an optional group
 * id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyDisplayMessage : IRemedyControlChannelAction
{
    public RemedyDisplayMessage(string message, string actionIdentifier, string groupId = null)
    {
        Message = message;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    public string Message { get; }

    public string ActionIdentifier { get; }
    public string GroupId { get; }

    /// <summary>
    /// The Type getter always reports DisplayMessage.
    /// </summary>
    public ControlChannelType Type => ControlChannelType.DisplayMessage;

    public override string ToString()
    {
        // Only the message is shown, not the identifier or group id.
        return $@"[RemedyDisplayMessage: Message '{Message}']";
    }
}
