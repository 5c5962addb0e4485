/*
 * Groups connection states into coarse checks, so callers do not have to match each state
 * themselves.
 */
namespace Shared.Client.Logic.Components.Ui;

using ProviderConnectionStatus = ConnectionStatus;

public static class ConnectionStatusExtensions
{
    public static bool IsConnected(this ProviderConnectionStatus connectionStatus)
    {
        return connectionStatus is ProviderConnectionStatus.Connected;
    }

    public static bool IsLoggedIn(this ProviderConnectionStatus connectionStatus)
    {
        // Connecting counts as logged in even though IsConnected is false for it.
        return connectionStatus.IsConnected() || connectionStatus is ProviderConnectionStatus.Connecting;
    }

    public static bool IsDisconnected(this ProviderConnectionStatus connectionStatus)
    {
        // Connecting is in neither this set nor IsConnected, so while connecting both checks
        // return false.
        return connectionStatus is ProviderConnectionStatus.Idle or ProviderConnectionStatus.Disconnecting;
    }
}
