using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
///     This logic is used when no updateLogic has been provided to the api
///     Functions are empty to allow a client to skip custom logic for self-updating
/// </summary>
public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event UpdateStateChangedDelegate? UpdateStateChanged;

    /// <summary>
    /// Never starts a download, so callers get false and no state events.
    /// </summary>
    public bool TriggerVersionUpdate(string url, bool forceUpdate) => false;

    public bool HasPendingVersionUpdate() => false;

    /// <summary>
    /// A false result here comes with a null message.
    /// </summary>
    public bool StartUpdating(out ErrorMessage errorMessage)
    {
        errorMessage = null;
        return false;
    }
}
