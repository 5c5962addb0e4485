using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

public class DeviceScriptHandler : IDeviceScriptHandler
{
    private readonly ISettingsManager _settingsManager;
    private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;
    private readonly List<FileStream> _lockedFiles = new();

    public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
    {
        _settingsManager = settingsManager;
        _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
        foreach (var extensionHandler in extensionHandlers ?? new List<ScriptExtensionHandler>())
        {
            _extensionHandlers.Add(extensionHandler.Extension, extensionHandler);
        }
    }

    public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
    {
        var output = new Dictionary<string, string>();
        scriptsAlreadyExist = new Dictionary<string, string>();

        foreach (var script in scriptChecksums)
        {
            var scriptPath = GetScriptPath(script.Filename);
            if (scriptPath == null)
            {
                Log.Warn($"Device script file name '{script.Filename}' is outside of the scripts folder. Skipping it.");
                continue;
            }

            if (File.Exists(scriptPath))
            {
                var stream = new FileStream(scriptPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                _lockedFiles.Add(stream);
                if (CalculateHashAndCompare(stream, script.ChecksumSha256))
                {
                    scriptsAlreadyExist.Add(script.Name, scriptPath);
                    continue;
                }

                Log.Warn($"Checksum of local file '{script.Filename}' is invalid - trigger re-download");
                _lockedFiles.Remove(stream);
                stream.Close();
            }

            output.Add(script.Name, scriptPath);
        }

        return output;
    }

    private string GetScriptPath(string filename)
    {
        var scriptsPath = _settingsManager.ScriptsPath;
        var scriptPath = Path.Combine(scriptsPath, filename);
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(scriptsPath) ? "." : scriptsPath);
        var relative = Path.GetRelativePath(basePath, Path.GetFullPath(Path.Combine(basePath, filename)));
        if (relative == "." || Path.IsPathRooted(relative) ||
            (relative.StartsWith("..", StringComparison.Ordinal) &&
             (relative.Length == 2 || relative[2] == Path.DirectorySeparatorChar || relative[2] == Path.AltDirectorySeparatorChar)))
        {
            return null;
        }

        return scriptPath;
    }

    private static bool CalculateHashAndCompare(FileStream fileStream, string scriptChecksum)
    {
        using SHA256 mySha256 = SHA256.Create();
        var scriptSha = Enumerable.Range(0, scriptChecksum.Length).Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16)).ToArray();
        return mySha256.ComputeHash(fileStream).SequenceEqual(scriptSha);
    }

    public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
    {
        return downloadTask.ContinueWith(task =>
        {
            try
            {
                foreach (var deviceScript in task.Result ?? new List<DeviceScriptFileContract>())
                {
                    var path = GetScriptPath(deviceScript.Filename);
                    if (path == null)
                    {
                        Log.Warn($"Device script file name '{deviceScript.Filename}' is outside of the scripts folder. Skipping it.");
                        continue;
                    }

                    Log.Info($"Saving device script '{deviceScript.Name}' to '{path}'.");
                    Filesystem.CreateDirectory(_settingsManager.ScriptsPath);
                    File.WriteAllBytes(path, deviceScript.File);
                    SetFilePermissions(path);
                    FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    _lockedFiles.Add(stream);
                    if (stream.Length == deviceScript.File.Length)
                    {
                        byte[] fileBytes = new byte[stream.Length];
                        stream.Read(fileBytes, 0, (int)stream.Length);
                        if (fileBytes.SequenceEqual(deviceScript.File))
                        {
                            continue;
                        }
                    }

                    Log.Warn($"Device script '{deviceScript.Name}' is tampered before execution. Skipping it.");
                    stream.Dispose();
                    _lockedFiles.Remove(stream);
                    File.Delete(path);
                }
            }
            catch (IOException e)
            {
                Log.Warn("Error during saving scripts. " + e.Message);
                throw;
            }
            catch (SystemException e)
            {
                Log.Warn("Error during saving scripts. " + e.Message);
                throw;
            }
        }, TaskScheduler.Default);
    }

    protected virtual void SetFilePermissions(string filePath)
    {
        if (!System.OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout, CancellationToken cancellationToken)
    {
        return scriptDownloadTask.ContinueWith(_ =>
        {
            try
            {
                var filePath = scriptDownloadTask.Result;
                if (!File.Exists(filePath))
                {
                    Log.Warn($"Script file '{filePath}' doesn't exist.");
                    return null;
                }

                var extension = Path.GetExtension(filePath)?.ToLower();
                ProcessStartInfo info = null;
                if (extension != null && _extensionHandlers.ContainsKey(extension))
                {
                    var extensionHandler = _extensionHandlers[extension];
                    info = extensionHandler.CreateProcessInfo(filePath, args);
                }

                return ProcessExecution.RunProcessAndGetOutput(filePath, args, info, timeout, true);
            }
            catch (AggregateException error)
            {
                Log.Warn("Script download failed. Reason: " + error.InnerException?.Message);
            }
            catch (Exception error)
            {
                Log.Error($"Unexpected error while running device script. {error}");
            }

            return null;
        }, cancellationToken, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
    }

    public void CleanUp()
    {
        foreach (var fileStream in _lockedFiles)
        {
            fileStream.Dispose();
        }

        _lockedFiles.Clear();
    }
}
