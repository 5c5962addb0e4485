/*
 * Enumerates the three statuses a client app can have: available, remedy or blocked.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public enum ClientAppStatus
{
    Available,
    Remedy,
    Blocked
}
