/*
 * Downloads an update package over HTTP to a local folder and reports the outcome through the
 * completion and error events. Download checks that no download is running, derives the target
 * file name from the URL path and hands off to DownloadFile, which runs DownloadFileAsync on the
 * thread pool without waiting. The async method can skip the transfer when the server's ETag
 * matches the last download. Otherwise it moves any existing file aside as a backup, streams the
 * new file, logs its size and SHA-256, and restores the backup if anything fails. _downloading is
 * the shared busy flag that every exit path clears.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class FileDownloader
{
    private readonly TimeSpan _timeout = TimeSpan.FromMinutes(15);
    private readonly string _downloadDestinationPath;
    private bool _downloading;
    /// <summary>
    /// One HttpClient is shared by all instances, so its defaults are configured only by the first
    /// constructor call.
    /// </summary>
    private static readonly HttpClient Client = new();

    public event FileDownloadCompleted? OnDownloadCompleted;
    public event FileDownloadErrored? OnDownloadErrored;

    protected bool UsesTemporaryDirs;
    private EntityTagHeaderValue? _lastETag;

    public FileDownloader(string downloadDestinationPath)
    {
        _downloadDestinationPath = downloadDestinationPath;
        if (Client.DefaultRequestHeaders.UserAgent.Count > 0)
        {
            return; // the shared client is set up once: it refuses changes after its first request
        }
        // Caps buffered response content at 450,000,000 bytes.
        Client.MaxResponseContentBufferSize = 450 * 1000 * 1000;
        Client.Timeout = _timeout;
        // Non-ASCII characters are stripped from the version because header values must be ASCII;
        // a missing version yields an empty string.
        var asciiAppVersion = ApplicationVersion.Current() == null
            ? ""
            : Regex.Replace(ApplicationVersion.Current()?.Version, @"[^\u0000-\u007F]+", string.Empty);
        var productValue = new ProductHeaderValue("EvsatixClient", asciiAppVersion);
        Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(productValue));
    }

    /// <summary>
    /// No-op hook, called only after Download creates the parent of the destination folder.
    /// </summary>
    public virtual void SetFolderPermission(string path)
    {
    }


    protected virtual void DownloadFile(string url, string filePath, bool forceUpdate)
    {
        // Fire-and-forget: the caller does not wait, and results arrive only through
        // OnDownloadCompleted or OnDownloadErrored.
        Task.Run(async () => await DownloadFileAsync(url, filePath, forceUpdate));
    }

    protected virtual async Task DownloadFileAsync(string url, string filePath, bool forceUpdate)
    {
        if (filePath == null)
        {
            return;
        }

        string? previousFilePath = null;
        var replacingFile = false;
        try
        {
            // A matching ETag means the server file is unchanged, so only headers are fetched; a
            // response without an ETag never matches and leads to a full download.
            if (_lastETag != null)
            {
                Log.Info($"We already have a file with ETag: {_lastETag}. Downloading file headers only to compare tags.");
                using var head = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
                if (_lastETag.Equals(head.Headers.ETag))
                {
                    Log.Info("File with same ETag already exists. Skip download but re-trigger update logic.");
                    _downloading = false;
                    // The third argument true tells the handler the file came from an earlier
                    // download.
                    OnDownloadCompleted?.Invoke(filePath, forceUpdate, true);
                    return;
                }
            }

            // Set before any file is touched, so the catch block deletes the partial file only
            // when this point was reached.
            replacingFile = true;
            if (File.Exists(filePath))
            {
                Log.Info("Same update file exists. Backing it up in case the new download fails.");
                previousFilePath = filePath + "_backup";
                // Any old backup is deleted first because File.Move fails when the target exists.
                File.Delete(previousFilePath);
                File.Move(filePath, previousFilePath);
            }

            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(
                    $@"Download failed with status code '{(int)response.StatusCode} {response.StatusCode}'.");
            }

            // CreateNew would throw if the file existed; the move above ensures it does not.
            await using (var fs = new FileStream(filePath, FileMode.CreateNew))
            {
                await response.Content.CopyToAsync(fs).WithTimeout(_timeout);
                // The tag is recorded only after the whole body is written, so a failed transfer
                // keeps the previous tag.
                _lastETag = response.Headers.ETag;
            }

            var size = new FileInfo(filePath).Length;
            await using (var fs = new FileStream(filePath, FileMode.Open))
            {
                await using (var bs = new BufferedStream(fs))
                {
                    using (var sha256 = SHA256.Create())
                    {
                        var hash = await sha256.ComputeHashAsync(bs);
                        // A 32-byte SHA-256 digest becomes 64 lowercase hex characters, written
                        // only to the log.
                        var formatted = new StringBuilder(2 * hash.Length);
                        foreach (byte b in hash)
                        {
                            formatted.AppendFormat("{0:x2}", b);
                        }

                        Log.Info($"Download completed, file is in '{filePath}'. filesize: {size} sha256: {formatted}");
                    }
                }
            }

            // Handlers run synchronously before the backup is removed, so an exception thrown by a
            // handler enters the catch block, restores the backup and raises the error event.
            OnDownloadCompleted?.Invoke(filePath, forceUpdate, false);
            if (previousFilePath != null)
            {
                File.Delete(previousFilePath);
            }
        }
        catch (Exception e)
        {
            _downloading = false;
            Log.Error($"Error during file download. {e}");
            try
            {
                if (replacingFile)
                {
                    File.Delete(filePath);
                }
                if (previousFilePath != null)
                {
                    File.Move(previousFilePath, filePath);
                }
                else if (UsesTemporaryDirs && replacingFile)
                {
                    // The delete is non-recursive, so it removes the folder only when it is empty;
                    // otherwise it throws, and the catch below logs a warning.
                    Directory.Delete(_downloadDestinationPath, false);
                }
            }
            catch (Exception exception)
            {
                Log.Warn($"Failed to delete failed download in {filePath}. {exception.Message}");
            }

            OnDownloadErrored?.Invoke(e);
        }

        _downloading = false;
    }

    public void Download(string url, bool forceUpdate)
    {
        // A second call while a download runs is dropped, not stored for later.
        if (_downloading)
        {
            Log.Warn("New url is queued while download in progress.");
            return;
        }

        _downloading = true;

        var destFolder = _downloadDestinationPath;
        var directoryInfo = Directory.GetParent(destFolder);
        if (directoryInfo == null)
        {
            Log.Error("Failed to get parent directory for download path: " + destFolder);
            _downloading = false;
            return;
        }

        if (!directoryInfo.Exists)
        {
            directoryInfo.Create();
            SetFolderPermission(directoryInfo.FullName);
        }

        var downloadUri = new Uri(url);
        var localPath = downloadUri.LocalPath;
        var filename = Path.GetFileName(localPath);
        if (string.IsNullOrWhiteSpace(filename)) {
            // If the filename is empty, we cannot proceed with the download.
            // Release the download flag so that a later request can try again.
            Log.Error("Download url doesn't contain a filename: '" + url + "'");
            _downloading = false;
            return;
        }
        destFolder = Path.Combine(destFolder, filename);
        Log.Info($"Starting package download to '{destFolder}' from '{url}'.");
        DownloadFile(url, destFolder, forceUpdate);
    }

    public void ClearCache()
    {
        // Clearing the tag forces the next DownloadFileAsync to skip the HEAD comparison and
        // download in full.
        _lastETag = null;
    }
}
