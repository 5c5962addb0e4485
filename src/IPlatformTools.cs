namespace Shared.Client.App.Interfaces;

/// <summary>
/// A few tools for platform specifics called from the Logic layer
/// </summary>
public interface IPlatformTools
{
    /// <summary>
    /// platform can report on whether we should really be running and update gui,
    /// return false while getting pinned off line
    /// </summary>
    bool ShouldIBeRunning { get; }

    /// <summary>
    /// Platform can pause when we loose packages so screen do not change.
    /// </summary>
    bool Pause { set; }

    /// <summary>
    /// Takes no arguments and returns nothing, so callers cannot tell whether any cookies were
    /// cleared.
    /// </summary>
    void ClearCookies();
}
