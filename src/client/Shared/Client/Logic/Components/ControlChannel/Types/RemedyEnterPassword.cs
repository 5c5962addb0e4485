/*
 * Remedy action for entering a password, carrying a message, remedy properties, an action
 * identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyEnterPassword : IRemedyControlChannelAction
{
    public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        ActionIdentifier = actionIdentifier;
        GroupId = groupId;
    }

    /// <summary>
    /// The Type getter always reports RenewPassword.
    /// </summary>
    public ControlChannelType Type => ControlChannelType.RenewPassword;
    public string Message { get; }

    public RemedyProperties RemedyProperties { get; }

    public override string ToString()
    {
        // The log text includes the message and properties but leaves out the identifier and group
        // id.
        return $@"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }

    public string ActionIdentifier { get; }
    public string GroupId { get; }
}
