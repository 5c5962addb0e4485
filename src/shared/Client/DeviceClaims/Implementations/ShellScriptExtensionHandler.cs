using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Runs device scripts ending in ".sh" with the system shell, the claim's arguments after the script.
/// </summary>
public class ShellScriptExtensionHandler : ScriptExtensionHandler
{
    public ShellScriptExtensionHandler() : base(".sh")
    {
    }

    public override ProcessStartInfo CreateProcessInfo(string filePath, string args) =>
        new("/bin/sh", $"\"{filePath}\" {args}");
}
