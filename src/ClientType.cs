/*
 * Enumerates the client kinds, from full and lite clients to services and launchers.
 */
namespace Shared.Client.DeviceClaims;

public enum ClientType
{
    Full,
    Lite,
    Headless,
    Sso,
    Connector,
    Web,
    MonitorApp,
    MonitorService,
    DaemonService,
    WindowsLauncher,
    LinuxLauncher
}
