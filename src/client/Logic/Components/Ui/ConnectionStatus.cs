/*
 * Overall connection status values, numbered from Idle at 0 through Disconnecting at 5.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public enum ConnectionStatus
    {
        Idle,
        Connecting,
        PartiallyConnected,
        NoneConnected,
        Connected,
        Disconnecting,
    }
}
