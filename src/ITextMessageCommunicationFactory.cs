/*
 * Declares creating a text message communication for a given id string.
 */
namespace Shared.Base.Stream.Interfaces;

public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication CreateTextMessageCommunication(string id);
}
