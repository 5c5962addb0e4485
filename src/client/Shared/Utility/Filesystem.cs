using System;
using System.IO;

namespace Shared.Utility;

public static class Filesystem
{
    public static bool IsLink(string path)
    {
        return new FileInfo(path).LinkTarget != null;
    }

    /// <summary>
    /// Removes the symbolic link at the path; errors are ignored, the caller checks again.
    /// </summary>
    public static void RemoveLinkMaybe(string path)
    {
        try
        {
            if (IsLink(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Creates the folder and its missing parents; on Unix only the user may use the new folders (0700).
    /// </summary>
    public static void CreateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
        }
        else
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(path));
            if (parent != null && !Directory.Exists(parent))
            {
                CreateDirectory(parent);
            }
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }

    /// <summary>
    /// Replaces the file through a temporary file and a rename; on Unix only the user may read and write it (0600).
    /// </summary>
    public static void WritePrivateFile(string path, string contents)
    {
        var temporaryPath = path + ".tmp";
        File.Delete(temporaryPath);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var writer = new StreamWriter(temporaryPath, options))
        {
            writer.Write(contents);
        }
        File.Move(temporaryPath, path, true);
    }
}
