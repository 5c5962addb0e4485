using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

public class NullOnDemandClaimProvider : IOnDemandClaimProvider
{
    public DateTime FileCreated(string filePath) => DateTime.MinValue;

    public bool FileExists(string filePath) => false;

    public string FileSHA512(string filePath) => string.Empty;

    public long FileSize(string filePath) => -1;

    public DateTime FileUpdated(string filePath) => DateTime.MinValue;

    public string FileVersion(string filePath) => string.Empty;

    public ComparableList ProcessList() => new();

    public bool ProcessRunning(string processName) => false;

    public bool RegExists(string path) => false;

    public string RegQuery(string path) => string.Empty;

    public ComparableList ServiceList() => new();

    public bool ServiceRunning(string serviceName) => false;
}
