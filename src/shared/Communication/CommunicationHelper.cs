using System.Threading;

namespace Shared.Communication;

/// <summary>
/// Helpers for network communication.
/// </summary>
public static class CommunicationHelper
{
    /// <summary>
    /// Generally all network related tasks should have a timeout source.
    /// </summary>
    /// <param name="timeoutMilliseconds">Optional (default = null, which means 15 seconds; -1 means no timeout).  Otherwise use a timeout in ms.</param>
    /// <returns>A cancellationtoken source.  Note that it is your responsibility to dispose of the CancellationTokenSource.</returns>
    public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutMilliseconds = null)
        => timeoutMilliseconds == -1
            ? new CancellationTokenSource()
            : new CancellationTokenSource(timeoutMilliseconds ?? 15_000);
}
