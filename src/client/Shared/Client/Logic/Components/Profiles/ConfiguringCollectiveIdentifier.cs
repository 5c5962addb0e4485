namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Identifies the collective that configures profiles: its CA fingerprint and its controller host.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    private const char Separator = '|';

    public string CaFingerprint { get; }

    public string? Host { get; }

    public ConfiguringCollectiveIdentifier(string caFingerprint, string host)
    {
        CaFingerprint = caFingerprint;
        Host = host;
    }

    /// <param name="key">A key made by <see cref="ToString"/>.</param>
    public ConfiguringCollectiveIdentifier(string key)
    {
        var parts = key.Split(Separator, 2);
        CaFingerprint = parts[0];
        Host = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
    }

    public override string ToString() => $"{CaFingerprint}{Separator}{Host}";
}
