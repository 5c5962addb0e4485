using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Sends and receives messages over an <see cref="ICommunication"/>  message protocol.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    /// <summary>
    /// Sends a message.
    /// </summary>
    /// <param name="message">The message</param>
    void SendMessage(string message);

    /// <summary>
    /// Asynchronously sends a message.
    /// </summary>
    /// <param name="message">The message</param>
    Task SendMessageAsync(string message);

    /// <summary>
    /// Reads a message.
    /// </summary>
    /// <returns>The message</returns>
    string ReadMessage();

    /// <summary>
    /// Asynchronously reads a message.
    /// </summary>
    /// <returns>The message</returns>
    Task<string> ReadMessageAsync();
}
