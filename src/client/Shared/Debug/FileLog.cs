/*
 * Appends timestamped lines to "<basename>.log" in a folder and rotates that file once per day.
 * Each Log call first checks whether the file was last written before today. If it was, the live
 * file is closed, zipped under its last-edit date, old archives are pruned and an empty file is
 * recreated before the entry is written. On Windows a named mutex lets only one process rotate a
 * given basename at a time. Write and rotation errors go to standard error instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Shared.Debug.Interfaces;
using Shared.Utility;

namespace Shared.Debug;

public class FileLog : ILogTarget, IDisposable
{
    /// <summary>
    /// Archives and logs created more than this many days before today are deleted during rotation.
    /// </summary>
    private const int RetentionDays = 30;
    private readonly string _logFolder;
    private readonly string _logFilePath;
    private readonly string _basename;
    private StreamWriter _stream;
    /// <summary>
    /// Cached last write time, null until first read from the file, then set to now by each Log
    /// call.
    /// </summary>
    private DateTime? _lastEditTime;

    /// <summary>
    /// Compares with local midnight, so the first write after midnight triggers rotation.
    /// </summary>
    private bool IsEditedToday => LastEditTime >= DateTime.Today;
    private bool LogFileExists => _stream != null || File.Exists(_logFilePath);

    private DateTime LastEditTime
    {
        get{
            if (!_lastEditTime.HasValue)
            {
                _lastEditTime = File.GetLastWriteTime(_logFilePath);
            }
            return _lastEditTime.Value;
        }
    }

    public FileLog(string logFolder, string basename = "log")
    {
        _logFolder = logFolder;
        _basename = basename;
        _logFilePath = Path.Combine(_logFolder, basename + ".log");
    }

    public void Dispose()
    {
        CloseLogFile();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Log(DateTime time, LogLevel level, string output)
    {
        // Rotation runs before the write so that the new entry lands in the fresh file and not in
        // the archived one.
        CleanUpOldLogFiles();
        WriteLogEntry(time, output);
        UpdateLastWriteTime();
    }

    /// <summary>
    /// Start anew in the morning.
    /// </summary>
    private void CleanUpOldLogFiles()
    {
        if (!LogFileExists || IsEditedToday) return;
        Mutex? sharedLock = null;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            sharedLock = new Mutex(true, "Evsatix-log-" + _basename, out var isNew);
            // If another process already created the mutex, it is rotating; this one waits up to
            // five seconds for it to finish and then skips rotation.
            if (!isNew)
            {
                using (sharedLock)
                {
                    if (sharedLock.WaitOne(5000)) sharedLock.ReleaseMutex();
                }
                return;
            }
        }

        try
        {
            CloseLogFile();
            RenameAndCompressLogFile();
            RemoveOldLogFiles(RetentionDays);
            if (Filesystem.IsLink(_logFilePath))
            {
                Filesystem.RemoveLinkMaybe(_logFilePath);
            }
            if(!Filesystem.IsLink(_logFilePath))
            {
                // Recreating the file and stamping its creation time now keeps RemoveOldLogFiles
                // from treating the fresh log as older than the retention period.
                File.Open(_logFilePath, FileMode.OpenOrCreate).Close();
                File.SetCreationTime(_logFilePath, DateTime.Now);
            }
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("Error during cleanup of old files " + e.Message);
        }
        finally
        {
            sharedLock?.ReleaseMutex();
            sharedLock?.Dispose();
        }
    }

    private void RenameAndCompressLogFile()
    {
        //Rename old file
        var date = LastEditTime.ToString("yyyy-MM-dd");
        // With basename "log" last edited on day D, this produces "log-D.zip" holding an entry
        // "log-D.log", with the date in local yyyy-MM-dd form.
        var oldFilePath = Path.Combine(_logFolder, _basename + "-" + date);
        try
        {
            if (File.Exists(oldFilePath + ".zip"))
            {
                File.Delete(oldFilePath + ".zip.bak"); // just in case, remove it so we can make the next move.
                // A previous archive for the same date is kept as .zip.bak instead of being
                // overwritten.
                File.Move(oldFilePath + ".zip", oldFilePath + ".zip.bak");
            }
            CompressFile(_logFilePath, oldFilePath);
            // Only reached when compression succeeded, because CompressFile rethrows; a failed zip
            // leaves the live log in place.
            File.Delete(_logFilePath);
        }
        catch (Exception e)
        {
            System.Console.WriteLine("Error during compressing log files. " + e.Message);
        }
    }

    private void OpenLogFile()
    {
        if (_stream != null) return;
        Filesystem.CreateDirectory(_logFolder);
        // Remove symlink
        if (Filesystem.IsLink(_logFilePath))
        {
            Filesystem.RemoveLinkMaybe(_logFilePath);
        }
        // If the link could not be removed, no stream is opened and AppendLog drops entries
        // silently.
        if(Filesystem.IsLink(_logFilePath))
        {
            return;
        }
        // FileShare.Read lets other readers open the file while it is held for appending.
        var fileStream = File.Open(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        _stream = new StreamWriter(fileStream);
    }


    private void CloseLogFile()
    {
        _stream?.Close();
        _stream = null;
    }

    private void WriteLogEntry(DateTime time, string output)
    {
        try
        {
            OpenLogFile();
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("Error! Unable to write log files in " + _logFolder + ". " + e.Message);
        }

        try
        {
            AppendLog(time, output);
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("Error! Unable to write to " + _logFilePath + ". " + e.Message);
        }
    }

    private void AppendLog(DateTime time, string output)
    {
        if (_stream == null) return;
        _stream.WriteLine("[" + time.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'") + "] " + output);
        _stream.Flush();
    }

    private void UpdateLastWriteTime()
    {
        _lastEditTime = DateTime.Now;
    }

    private void RemoveOldLogFiles(int days)
    {
        var toDelete = new List<string>();
        foreach (var file in Directory.EnumerateFiles(_logFolder))
        {
            var isLogFile = file.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                            file.EndsWith(".log.bak", StringComparison.OrdinalIgnoreCase) ||
                            file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                            file.EndsWith(".zip.bak", StringComparison.OrdinalIgnoreCase);
            var fileInfo = new FileInfo(file);
            fileInfo.Refresh(); //needed to get the correct creationTime
            // Age is measured from local midnight today: a file created at 10:00 thirty-one days
            // earlier gives 30.58 days and is deleted, while one created thirty days earlier gives
            // 29.58 and is kept.
            if (isLogFile && (DateTime.Today - fileInfo.CreationTime).TotalDays > days)
            {
                toDelete.Add(file);
            }
        }

        foreach (var file in toDelete)
        {
            try
            {
                // A failure such as a file still in use is ignored, so one locked file does not
                // stop the others from being deleted.
                File.Delete(file);
            }
            catch
            {
                //We frown upon lazy empty catch blocks, but here we want to silently ignore it
            }
        }
    }

    private static void CompressFile(string path, string outputFilePath)
    {
        try
        {
            using var archive = ZipFile.Open(outputFilePath + ".zip", ZipArchiveMode.Create);
            var entryName = Path.GetFileName(outputFilePath + ".log");
            archive.CreateEntryFromFile(path, entryName);            
        }
        catch (Exception e)
        {
            System.Console.Error.WriteLine("Failed to compress old logfile: " + e.Message);
            // Rethrown so the caller does not delete the uncompressed log.
            throw;
        }
    }
}
