#nullable enable
using System.Text.Json.Serialization;

namespace Shared.Client.DeviceClaims;

public class Os
{
    [JsonPropertyName("name")]
    public string Name { get; protected set; }

    [JsonPropertyName("family")]
    public string Family { get; protected set; }

    [JsonPropertyName("version")]
    public string Version { get; protected set; }

    [JsonPropertyName("type")]
    public string Type { get; protected set; }

    [JsonPropertyName("platform")]
    public string Platform { get; protected set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; protected set; }

    [JsonPropertyName("parent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Parent { get; protected set; }

    public Os()
    {
    }

    public Os(string name, string family, string version, string type, string platform, string hostname, string? parent = null)
    {
        Name = name;
        Family = family;
        Version = version;
        Type = type;
        Platform = platform;
        Hostname = hostname;
        Parent = parent;
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        return obj is Os os && Equals(os);
    }

    private bool Equals(Os other)
    {
        return string.Equals(Name, other.Name) && string.Equals(Family, other.Family) && string.Equals(Version, other.Version) && string.Equals(Type, other.Type) && string.Equals(Platform, other.Platform) && string.Equals(Hostname, other.Hostname);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = ((Name != null) ? Name.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ((Family != null) ? Family.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ((Version != null) ? Version.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ((Type != null) ? Type.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ ((Platform != null) ? Platform.GetHashCode() : 0);
            return (hashCode * 397) ^ ((Hostname != null) ? Hostname.GetHashCode() : 0);
        }
    }
}
