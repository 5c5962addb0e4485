using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces;

public interface IDeviceScriptHandler
{
    Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);
    Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask);
    Task<string?> RunDeviceScriptAsync(Task<string?> scriptDownloadTask, string args, int timeout, CancellationToken token);
    void CleanUp() { }
}
