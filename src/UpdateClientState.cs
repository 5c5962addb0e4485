/*
 * Enumerates the update client states and declares a start-updating delegate that passes out an
 * error message.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Error,
    Downloading,
    Complete
}

public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
