/*
 * Remedy action asking for a one-time password, carrying a message, remedy properties, an action
 * identifier and an optional group id.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class RemedyOtp : IRemedyControlChannelAction
{
    public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier, string groupId = null)
    {
        Message = message;
        RemedyProperties = remedyProperties;
        GroupId = groupId;
        ActionIdentifier = actionIdentifier;
    }

    /// <summary>
    /// The Type getter always reports Otp.
    /// </summary>
    public ControlChannelType Type => ControlChannelType.Otp;
    public string Message { get; }

    public RemedyProperties RemedyProperties { get; }

    public string GroupId { get; }

    public string ActionIdentifier { get; }

    public override string ToString()
    {
        // The message and properties are logged, without the identifier or group id.
        return $@"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
