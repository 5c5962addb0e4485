using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations;

public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
{
    private static string ResolveEnvironmentVariable(Match match)
    {
        // Get the full string, with env variables expanded.
        return Environment.ExpandEnvironmentVariables(match.Value);
    }

    private string ResolvePath(string path)
    {
        if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
        {
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
        }

        var regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
        return regex.Replace(path, ResolveEnvironmentVariable);
    }

    private FileInfo ResolvedFileInfo(string filePath)
    {
        var newFilePath = ResolvePath(filePath);
        return new FileInfo(newFilePath);
    }

    public long FileSize(string filePath)
    {
        FileInfo info = ResolvedFileInfo(filePath);
        if (info.Exists)
        {
            return info.Length;
        }

        return -1;
    }

    public bool FileExists(string filePath)
    {
        var info = ResolvedFileInfo(filePath);
        return info.Exists;
    }

    public DateTime FileCreated(string filePath)
    {
        var info = ResolvedFileInfo(filePath);
        return info.CreationTimeUtc;
    }

    public DateTime FileUpdated(string filePath)
    {
        var info = ResolvedFileInfo(filePath);
        return info.LastWriteTimeUtc;
    }

    public string FileVersion(string filePath)
    {
        if (!FileExists(filePath))
        {
            return null;
        }

        var info = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
        var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        return version.ToString();
    }

    public string FileSHA512(string filePath)
    {
        if (!FileExists(filePath))
        {
            return null;
        }

        using var sha = SHA512.Create();
        using var stream = File.OpenRead(ResolvePath(filePath));
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLower();
    }

    public virtual bool ProcessRunning(string processName)
    {
        return ProcessList().Contains(processName);
    }

    public virtual ComparableList ProcessList()
    {
        return new(Process.GetProcesses()
            .Select(p =>
            {
                try
                {
                    return p.ProcessName;
                }
                catch
                {
                    return null;
                }
            })
            .Where(p => p != null)
            .ToList());
    }

    public virtual bool ServiceRunning(string serviceName)
    {
        return false;
    }

    public virtual ComparableList ServiceList()
    {
        return new(new List<string>());
    }

    public virtual bool RegExists(string path)
    {
        return false;
    }

    public virtual string RegQuery(string path)
    {
        return null;
    }
}
