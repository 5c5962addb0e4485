/*
 * Extends a control channel action with the id of its token.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface ITokenAction: IControlChannelAction
{
    string TokenId { get; }
}
