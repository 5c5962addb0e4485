using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;
using AppShortcutStore = Shared.Client.Logic.Components.ClientApps.Types.AppShortcutStore;

namespace Shared.Client;

/// <summary>
/// Packs the logs, configuration files and a description of the system and the settings into a zip file.
/// </summary>
public class LogPackageHandler
{
    /// <summary>Lets the current session add its own files to the package.</summary>
    /// <returns>The app shortcuts of the session.</returns>
    public delegate AppShortcutStore SaveLogsDelegate(string systemTempDir);

    private readonly ISettingsManager _settingsManager;
    private readonly ISystemInformationProvider _systemInformationProvider;

    public event SaveLogsDelegate? OnSaveLogs;

    public LogPackageHandler(ISettingsManager settingsManager, ISystemInformationProvider systemInformationProvider)
    {
        _settingsManager = settingsManager;
        _systemInformationProvider = systemInformationProvider;
    }

    /// <returns>Path of the zip file.</returns>
    public string SaveLogs()
    {
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var packageDir = Path.Combine(Path.GetTempPath(), $"evsatix-logs-{timestamp}-{Guid.NewGuid().ToString("N")[..8]}");
        var zipPath = packageDir + ".zip";
        Log.Info($"Saving logs to '{zipPath}'.");

        Directory.CreateDirectory(packageDir);
        try
        {
            foreach (var (path, name) in _systemInformationProvider.GetLogPaths())
            {
                CopyPath(path, Path.Combine(packageDir, name));
            }

            var configDir = Path.Combine(packageDir, "config");
            foreach (var configFile in _systemInformationProvider.GetConfigFiles().Where(file => file.Exists))
            {
                Directory.CreateDirectory(configDir);
                configFile.CopyTo(Path.Combine(configDir, configFile.Name), true);
            }

            File.WriteAllText(Path.Combine(packageDir, "system-information.json"),
                _systemInformationProvider.GetLoggableSystemInfoContract().ToJson(Serializer.IndentedJson));
            File.WriteAllText(Path.Combine(packageDir, "settings.json"),
                CreateSettingsSummary().ToJson(Serializer.IndentedJson));

            var appShortcuts = OnSaveLogs?.Invoke(packageDir);
            if (appShortcuts != null)
            {
                File.WriteAllText(Path.Combine(packageDir, "app-shortcuts.json"),
                    appShortcuts.GetShortcuts().ToList().ToJson(Serializer.IndentedJson));
            }

            ZipFile.CreateFromDirectory(packageDir, zipPath);
        }
        finally
        {
            Directory.Delete(packageDir, true);
        }

        return zipPath;
    }

    /// <summary>Shortens a profile link for logs: it may hold a SPA key.</summary>
    public static string TruncateProfileLink(string link) =>
        link[..(link.Length / 4)] + ClientConstants.SpaPlaceHolder;

    private Dictionary<string, object?> CreateSettingsSummary() => new()
    {
        ["ControllerUrl"] = _settingsManager.ControllerUrl is { } controllerUrl
            ? TruncateProfileLink(controllerUrl.ToString())
            : null,
        ["DefaultProfiles"] = _settingsManager.DefaultProfiles?.Select(TruncateProfileLink).ToList(),
        ["Profile"] = _settingsManager.Profile,
        ["ProfilesControlledByAdminCollectives"] = _settingsManager.ProfilesControlledByAdminCollectives,
        ["IsService"] = _settingsManager.IsService,
        ["AutoStart"] = _settingsManager.AutoStart,
        ["AutoSaml"] = _settingsManager.AutoSaml,
        ["KeepCredentials"] = _settingsManager.KeepCredentials,
        ["PinCaching"] = _settingsManager.PinCaching,
        ["HasUserApproval"] = _settingsManager.HasUserApproval,
        ["AreScriptsDisabled"] = _settingsManager.AreScriptsDisabled,
        ["ProtectionProfileMode"] = _settingsManager.ProtectionProfileMode,
        ["TimeoutSettings"] = _settingsManager.TimeoutSettings,
        ["UiControllerSettings"] = _settingsManager.UiControllerSettings
    };

    private static void CopyPath(string source, string destination)
    {
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, true);
            return;
        }

        if (!Directory.Exists(source))
        {
            Log.Warn($"Log path '{source}' does not exist.");
            return;
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
