/*
 * Runs the update flow on top of FileDownloader: TriggerVersionUpdate calls the OnTriggerUpdate
 * hook, reports the Downloading state and starts the download. When the download completes, the
 * installer is verified and passed to OnDownloadComplete, and the pending-update setting is set.
 * Then either a Complete result carrying StartUpdating is published for the user to start, or,
 * when forced, installation starts at once. Verification failures, hook exceptions and download
 * errors all publish an Error state through UpdateStateChanged.
 */
using System;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

// ReSharper disable InconsistentNaming

namespace Shared.Client.Logic.Components.AutoUpdate;

public abstract class VersionUpdateLogic : IVersionUpdateLogic
{
    protected readonly ISettingsManager SettingsManager;
    private readonly FileDownloader _fileDownloader;

    protected readonly string InstallerDownloadTempPath;

    /// <summary>
    /// Builds a default FileDownloader that targets the same temporary path.
    /// </summary>
    protected VersionUpdateLogic(ISettingsManager settingsManager,
        string installerDownloadTempPath) : this(settingsManager, installerDownloadTempPath,
        new FileDownloader(installerDownloadTempPath))
    {
    }

    protected VersionUpdateLogic(ISettingsManager settingsManager,
        string installerDownloadTempPath, FileDownloader fileDownloader)
    {
        InstallerDownloadTempPath = installerDownloadTempPath;
        SettingsManager = settingsManager;
        _fileDownloader = fileDownloader;
        // Subscribed once at construction; both handlers run on the downloader's background task,
        // not on the caller's thread.
        _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
        _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
    }

    public event UpdateStateChangedDelegate? UpdateStateChanged;

    public abstract bool StartUpdating(out ErrorMessage? errorMessage);

    public bool TriggerVersionUpdate(string url, bool forceUpdate)
    {
        OnTriggerUpdate(url);

        UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
        _fileDownloader.Download(url, forceUpdate);
        // Returns true once the download is requested, because the download result arrives later
        // through events.
        return true;
    }

    private void HandleOnDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile)
    {
        // If file was already downloaded, filePath will only have the filename and not the path
        string completeFilePath = cachedFile
            ? Path.Combine(InstallerDownloadTempPath, Path.GetFileName(filePath))
            : filePath;

        if (!VerifyInstaller(completeFilePath))
        {
            Log.Warn("Installer was downloaded but not verified");
            try
            {
                File.Delete(completeFilePath);
            }
            catch (DirectoryNotFoundException)
            {
                // The temporary directory no longer exists, we can safely ignore this
            }
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            return;
        }

        Log.Info($"Package download finished to '{completeFilePath}'");

        try
        {
            OnDownloadComplete(completeFilePath);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to complete the package download. {e}");
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            return;
        }

        // Set only after verification and the OnDownloadComplete hook succeed.
        SettingsManager.HasPendingVersionUpdate = true;
        // Without forceUpdate, the Complete result hands StartUpdating to the listener so it can
        // start installation later.
        if (!forceUpdate)
        {
            UpdateStateChanged?.Invoke(
                new UpdateClientResult(StartUpdating, null));
        }
        else
        {
            if (!StartUpdating(out var errorMessage))
            {
                Log.Error(errorMessage?.Message ?? "Automatic software upgrade failed.");
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
            }
        }
    }

    protected virtual bool OnTriggerUpdate(string url)
    {
        return true;
    }

    protected virtual void OnDownloadComplete(string filePath)
    {
    }

    /// <summary>
    /// Subclasses override this to reject an installer; a rejected installer file is deleted and an
    /// Error state is published.
    /// </summary>
    protected virtual bool VerifyInstaller(string filePath)
    {
        return true; // default is no Installer verification
    }

    private void HandleOnDownloadError(Exception exception)
    {
        UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
    }

    public bool HasPendingVersionUpdate() => SettingsManager.HasPendingVersionUpdate;
}
