using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

public abstract class ScriptExtensionHandler
{
    public readonly string Extension;

    protected ScriptExtensionHandler(string extension)
    {
        Extension = extension;
    }

    public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
}
