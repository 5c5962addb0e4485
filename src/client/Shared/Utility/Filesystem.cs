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

    public static void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }
}
