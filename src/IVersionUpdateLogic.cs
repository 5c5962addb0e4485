using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// This interface is much simpler than IAutoUpdateLogic from the Client version.
/// In C we can test the shared Logic class that is used by both the Logic and the Client
/// so this interface only works with the Logic tests.
/// Since this only fake the call to the Control Plane and download the Updater file,
/// we do not need any intermediate scoket calls and timers, all is done synchronously.
/// We do not need no more of the AutoUpdate class so this interface only has a subset of
/// that class.
/// </summary>
public interface IVersionUpdateLogic
{
    /// <summary>
    /// Triggers a version update.
    /// </summary>
    /// <param name="url">The url that the Control plane sent to us</param>
    /// <param name="forceUpdate">The update is mandatory</param>
    /// <returns>Never fails</returns>
    bool TriggerVersionUpdate(string url, bool forceUpdate);

    /// <summary>
    /// Checks if there is a pending update.
    /// </summary>
    /// <returns>Is there a pending update</returns>
    bool HasPendingVersionUpdate();

    /// <summary>
    /// Starts the update process.
    /// </summary>
    /// <param name="errorMessage">Error messages because the app can't start the client updater.</param>
    bool StartUpdating(out ErrorMessage errorMessage);

    /// <summary>
    /// Event that the is fired when the update state is being changed.
    /// </summary>
    event UpdateStateChangedDelegate UpdateStateChanged;
}
