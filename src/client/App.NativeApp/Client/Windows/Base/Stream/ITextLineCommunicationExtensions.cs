using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using System.IO;

namespace Shared.Base.Stream;

/// <summary>
/// Both overloads build a new CommunicationTextLineStream around the same communication on every
/// call. The overload without a debug name logs under "stream".
/// </summary>
public static class CommunicationExtensions
{
    /// <summary>
    /// Returns a communication as a Stream, so most regular Stream methods
    /// can be used with a text line based communication channel.
    /// </summary>
    /// <param name="communication">The communication object.</param>
    public static System.IO.Stream AsStream(this ITextMessageCommunication communication)
        => new CommunicationTextLineStream(communication, "stream");

    /// <summary>
    /// Returns a communication as a Stream, so most regular Stream methods
    /// can be used with a text line based communication channel.
    /// </summary>
    /// <param name="communication">The communication object.</param>
    /// <param name="debugName">Debug name used in the logs</param>
    public static System.IO.Stream AsStream(this ITextMessageCommunication communication, string debugName)
        => new CommunicationTextLineStream(communication, debugName);
}
