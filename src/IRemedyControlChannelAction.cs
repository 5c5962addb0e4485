using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// A remedy asked for by a gateway, to be handed to the user.
/// </summary>
public interface IRemedyControlChannelAction : IControlChannelAction, IConsumable
{
    string Message { get; }

    string ActionIdentifier { get; }

    string GroupId { get; }
}
