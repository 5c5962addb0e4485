using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// The Linux client update: the package is downloaded into the user's own folder and handed to the desktop (xdg-open),
/// which opens it with the system's package installer.
/// </summary>
public class LinuxVersionUpdateLogic : VersionUpdateLogic
{
    private string? _packagePath;

    public LinuxVersionUpdateLogic(ISettingsManager settingsManager, string installerDownloadTempPath)
        : base(settingsManager, installerDownloadTempPath)
    {
    }

    /// <summary>The downloader writes into the folder but creates only its parent.</summary>
    protected override bool OnTriggerUpdate(string url)
    {
        Filesystem.CreateDirectory(InstallerDownloadTempPath);
        return true;
    }

    protected override void OnDownloadComplete(string filePath)
    {
        _packagePath = filePath;
    }

    /// <summary>Hands the package to the desktop as BasicShortcutHandler hands it a URL.</summary>
    public override bool StartUpdating(out ErrorMessage? errorMessage)
    {
        errorMessage = null;
        if (_packagePath != null && File.Exists(_packagePath) && new BasicShortcutHandler().HandleUrl(_packagePath))
        {
            Log.Info($"Update package '{_packagePath}' handed to the system's installer.");
            return true;
        }

        Log.Warn($"The system could not open the update package '{_packagePath}'.");
        errorMessage = new ErrorMessage(DisplayMessages.ClientUpdateStartError);
        return false;
    }
}
