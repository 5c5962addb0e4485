using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    private static ApplicationVersion? _current;

    private ApplicationVersion(string version)
    {
        Version = version;
    }

    public string Version { get; }

    /// <summary>
    /// The version of the running program (informational version of the entry assembly, else its assembly version).
    /// </summary>
    public static ApplicationVersion? Current()
    {
        if (_current != null)
        {
            return _current;
        }

        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
        {
            return null;
        }

        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString();
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }

        _current = new ApplicationVersion(version);
        return _current;
    }
}
