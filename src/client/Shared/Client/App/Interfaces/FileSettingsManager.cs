using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Settings in <c>settings.json</c> (0600) of a folder of the user, written through on every change.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly string _directory;
    private readonly string _path;
    private readonly object _lock = new();
    private JsonObject _values;

    public FileSettingsManager(string directory)
    {
        _directory = directory;
        _path = Path.Combine(directory, "settings.json");
        _values = Load();
    }

    public bool IsService { get; init; }

    public bool IsWeb { get; init; }

    public string? ScriptsPath => Path.Combine(_directory, "scripts");

    public TimeoutSettings TimeoutSettings => Get<TimeoutSettings>(nameof(TimeoutSettings)) ?? new TimeoutSettings();

    public System.Uri? ControllerUrl
    {
        get => Get<System.Uri>(nameof(ControllerUrl));
        set => Set(nameof(ControllerUrl), value);
    }

    public List<string>? DefaultProfiles
    {
        get => Get<List<string>>(nameof(DefaultProfiles));
        set => Set(nameof(DefaultProfiles), value);
    }

    public bool AutoStart
    {
        get => Get<bool>(nameof(AutoStart));
        set => Set(nameof(AutoStart), value);
    }

    public bool AutoSaml
    {
        get => Get<bool>(nameof(AutoSaml));
        set => Set(nameof(AutoSaml), value);
    }

    public bool HasPendingVersionUpdate
    {
        get => Get<bool>(nameof(HasPendingVersionUpdate));
        set => Set(nameof(HasPendingVersionUpdate), value);
    }

    // The headless service has no user to ask: its administrator configures it.
    public bool HasUserApproval
    {
        get => IsService || Get<bool>(nameof(HasUserApproval));
        set => Set(nameof(HasUserApproval), value);
    }

    public bool KeepCredentials
    {
        get => Get<bool>(nameof(KeepCredentials));
        set => Set(nameof(KeepCredentials), value);
    }

    public bool PinCaching
    {
        get => Get<bool>(nameof(PinCaching));
        set => Set(nameof(PinCaching), value);
    }

    public bool NoIntroMessage
    {
        get => Get<bool>(nameof(NoIntroMessage));
        set => Set(nameof(NoIntroMessage), value);
    }

    public string? Profile
    {
        get => Get<string>(nameof(Profile));
        set => Set(nameof(Profile), value);
    }

    /// <summary>The certificate a headless certificate login uses; the configurator hands it on.</summary>
    public string? PreferredAuthenticationCertificateName
    {
        get => Get<string>(nameof(PreferredAuthenticationCertificateName));
        set => Set(nameof(PreferredAuthenticationCertificateName), value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => Get<List<string>>(nameof(ProfilesControlledByAdminCollectives)) ?? [];
        set => Set(nameof(ProfilesControlledByAdminCollectives), value);
    }

    public string? ManagedAppConfig
    {
        get => Get<string>(nameof(ManagedAppConfig));
        set => Set(nameof(ManagedAppConfig), value);
    }

    public UiControllerSettingsContract? UiControllerSettings
    {
        get => Get<UiControllerSettingsContract>(nameof(UiControllerSettings));
        set => Set(nameof(UiControllerSettings), value);
    }

    public string? ConfirmedMessageOfTheDay
    {
        get => Get<string>(nameof(ConfirmedMessageOfTheDay));
        set => Set(nameof(ConfirmedMessageOfTheDay), value);
    }

    public void Wipe()
    {
        lock (_lock)
        {
            Log.Info($"Wiping settings '{_path}'.");
            File.Delete(_path);
            _values = new JsonObject();
        }
    }

    private JsonObject Load()
    {
        try
        {
            if (File.Exists(_path) && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject values)
            {
                return values;
            }
        }
        catch (JsonException e)
        {
            Log.Warn($"Settings '{_path}' are unreadable, using defaults: {e.Message}");
        }

        return new JsonObject();
    }

    private T? Get<T>(string name)
    {
        lock (_lock)
        {
            return _values[name] is { } value ? value.Deserialize<T>() : default;
        }
    }

    private void Set<T>(string name, T value)
    {
        lock (_lock)
        {
            _values[name] = JsonSerializer.SerializeToNode(value);
            Filesystem.CreateDirectory(_directory);
            Filesystem.WritePrivateFile(_path, _values.ToJsonString(Indented));
        }
    }
}
