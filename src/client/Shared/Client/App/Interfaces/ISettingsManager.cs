/*
 * Describes the client's persisted settings and carries default logic for managed app
 * configuration, which arrives as a JSON object of string keys and values. ProcessManagedAppConfig
 * parses that object into the Safari flag, default profile links and the stored raw config.
 * ManagedAppConfigDeviceClaims turns its keys without the 'ag_' prefix into device claims.
 * Confirmed messages of the day are kept as a JSON map from collective to message, rewritten
 * through AddOrUpdateSetting. Many properties default to constant getters with empty setters, so
 * writes to them are dropped unless an implementer overrides them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;
using static System.String;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// Keys starting with 'ag_' are reserved for client settings, and ManagedAppConfigDeviceClaims
    /// skips them.
    /// </summary>
    public static string ManagedAppConfigMainKey = "ag_config";
    // Managed app configs ('key':'value'):
    public static string ManagedAppConfigControllerUrl = "ag_url";
    public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";
    [JsonPropertyName("TimeoutSettings")]
    public TimeoutSettings TimeoutSettings { get; }

    [JsonPropertyName("ControllerUrl")]
    public System.Uri? ControllerUrl { get; set; }

    [JsonPropertyName("IsWeb")]
    public bool IsWeb => false;
    
    [JsonPropertyName("ScriptsPath")]
    public string? ScriptsPath { get; }

    [JsonPropertyName("IsService")]
    public bool IsService => false;

    [JsonPropertyName("AutoStart")]
    public bool AutoStart { get; set; }

    [JsonPropertyName("DefaultRememberMe")]
    public bool DefaultRememberMe => false;
    
    [JsonPropertyName("DefaultProfiles")]
    public List<string>? DefaultProfiles { get => null; set { } }

    [JsonPropertyName("AutoSaml")]
    public bool AutoSaml { get; set; }

    public bool UseSafariForAuthentication { get => false; set { } }

    [JsonPropertyName("HasPendingVersionUpdate")]
    public bool HasPendingVersionUpdate { get; set; }

    [JsonPropertyName("HasUserApproval")]
    public bool HasUserApproval { get; set; }

    [JsonPropertyName("KeepCredentials")]
    public bool KeepCredentials { get => false; set { } }

    [JsonPropertyName("PinCaching")]
    public bool PinCaching { get => false; set { } }

    [JsonPropertyName("Profile")]
    public string? Profile { get; set; }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    public bool AreScriptsDisabled => false;

    public string? PreferredAuthenticationCertificateName => null;

    [JsonPropertyName("ManagedAppConfig")]
    public string? ManagedAppConfig { get => null; set { } }

    [JsonPropertyName("UiControllerSettings")]
    public UiControllerSettingsContract? UiControllerSettings { get => null; set { } }

    public bool NoIntroMessage { get => false; set { } }

    public bool ProtectionProfileMode => false;
    
    public string? ConfirmedMessageOfTheDay { get => null; set { } }
    public void Wipe();

    /// <summary>
    /// Returns an empty map when no config is stored. For example, {'ag_url':'x','site':'a'} yields
    /// only site=a. Only FormatException is caught, and on it the method returns whatever was
    /// copied before the error.
    /// </summary>
    public Dictionary<string, object> ManagedAppConfigDeviceClaims()
    {
        var tags = new Dictionary<string, object>();
        var appConfig = ManagedAppConfig;
        if (!IsNullOrEmpty(appConfig))
        {
            try
            {
                var managedAppConfig = appConfig.ToObject<Dictionary<string, string>>();
                foreach (var key in managedAppConfig.Keys.Where(key => !key.StartsWith("ag_", System.StringComparison.InvariantCulture)))
                {
                    // all tags without prefix `ag_` are loaded into device-claims
                    tags.Add(key, managedAppConfig[key]);
                }
            }
            catch (System.FormatException e)
            {
                Log.Error($"Error while loading managed app config: {e}");
            }
        }

        return tags;
    }

    /// <summary>
    /// Unless enforced is set, a config equal to the stored one is skipped. Any exception is logged
    /// and swallowed. Because ManagedAppConfig is written last, a failure leaves the old value in
    /// place, so the next call processes the config again.
    /// </summary>
    public void ProcessManagedAppConfig(string provisionedConfig, bool enforced = false)
    {
        try
        {
            if (IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }

            Log.Info("Found managed app config.");
            if(!enforced && provisionedConfig == ManagedAppConfig)
            {
                return;
            }

            var appConfig = provisionedConfig.ToObject<Dictionary<string, string>>();

            Log.Info("App config keys: " + string.Join(", ", appConfig.Keys));

            // Only a case-insensitive 'true' turns the flag on; a missing or empty key resets it
            // to false rather than keeping the previous value.
            if (appConfig.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var useSafariForAuthValue) &&
                !IsNullOrEmpty(useSafariForAuthValue))
            {
                UseSafariForAuthentication = useSafariForAuthValue.Equals("true", System.StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                UseSafariForAuthentication = false;
            }

            // For example, 'a;b' becomes ['a','b']. Without the key, DefaultProfiles keeps its
            // value, but ControllerUrl is still cleared below.
            if (appConfig.TryGetValue(ManagedAppConfigControllerUrl, out var controllerUrl) &&
                !IsNullOrEmpty(controllerUrl))
            {
                DefaultProfiles = controllerUrl.Split(";").ToList();
                Log.Info("Found managed profile links: " + string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
            }
            ControllerUrl = null;
            ManagedAppConfig = provisionedConfig;
        }
        catch (System.Exception e)
        {
            Log.Error($"Invalid managed app config: {e}");
        }
    }

    /// <summary>
    /// Parses currentJson into a map (empty when null), sets key to value whether or not it
    /// existed, and reserializes; for example, ({'c':'old'}, 'c', 'new') gives {'c':'new'}.
    /// </summary>
    public string AddOrUpdateSetting(string? currentJson, string key, string value)
    {
        var settings = currentJson?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        if (settings.ContainsKey(key))
        {
            settings[key] = value;
        }
        else
        {
            settings.TryAdd(key, value);
        }
        return settings.ToJson();
    }

    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        var motdState = ConfirmedMessageOfTheDay;
        ConfirmedMessageOfTheDay = AddOrUpdateSetting(motdState, collective, message);
    }

    /// <summary>
    /// True only when a stored map exists, holds an entry for collective, and that entry equals
    /// message exactly by ordinal comparison.
    /// </summary>
    public bool IsConfirmedMessageOfTheDay(string collective, string message)
    {
        var motdState = ConfirmedMessageOfTheDay;
        var currentValues = motdState?.ToObject<Dictionary<string, string>>();
        return  currentValues != null && currentValues.TryGetValue(collective, out var currentMessage) && message == currentMessage;
    }
}
