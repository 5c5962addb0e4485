using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// This interface is an abstraction why way of collecting result for a certain client.
/// </summary>
public interface IControlChannelRequestHandler
{
    /// <summary>
    /// Collects the result. Important that the request was in indeed finalized before calling this. Use ResultCollected.
    /// The Control Channel will crash if we try to collect value that is missing.
    /// </summary>
    bool GetResult();

    /// <summary>
    /// Checks if the client is really ready and if the result is ready to be collected.
    /// </summary>
    bool ResultCollected();
}
