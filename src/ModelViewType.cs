/*
 * Enumerates the view states, from setup and login through connecting, connected and
 * disconnecting.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Types
{
    public enum ModelViewType
    {
        Setup,
        Login,
        Connecting,
        Connected,
        Disconnecting,
        NoneConnected,
        PartiallyConnected
    }
}
