using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles.AppConfiguration;
using Shared.Client.Logic.Components.Profiles.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller together with the identity provider to sign in with. Stored as JSON in the secure storage.
/// </summary>
public class Profile
{
    private const int IdLength = 16;

    /// <summary>Stable, file name safe id: derived from the controller and the identity provider name.</summary>
    [JsonPropertyName("id")]
    public string ExtractedId { get; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("controllerUrl")]
    public ControllerUrl ControllerUrl { get; }

    [JsonPropertyName("identityProvider")]
    public IdentityProvider IdentityProvider { get; private set; }

    /// <summary>SHA-256 fingerprint (lower-case hex) of the controller's CA.</summary>
    [JsonPropertyName("caFingerprint")]
    public string? CaFingerprint { get; set; }

    /// <summary>CA fingerprint of the collective that manages this profile; null when the user added it.</summary>
    [JsonPropertyName("configuringCollective")]
    public string? ConfiguringCollective { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("grouping")]
    public ProfileGrouping? Grouping { get; set; }

    public Profile(string name, ControllerUrl controllerUrl, string? caFingerprint, IdentityProvider identityProvider)
        : this(null, name, controllerUrl, identityProvider, caFingerprint, null, 0, null)
    {
    }

    public Profile(ProfileConfiguration configured, IdentityProvider identityProvider, string? configuringCollective)
        : this(null, configured.Name, configured.ControllerUrl, identityProvider, configured.CaFingerprint,
            configuringCollective, configured.Priority, configured.Grouping)
    {
    }

    [JsonConstructor]
    private Profile(string? extractedId, string name, ControllerUrl controllerUrl, IdentityProvider identityProvider,
        string? caFingerprint, string? configuringCollective, int priority, ProfileGrouping? grouping)
    {
        ExtractedId = extractedId ?? CreateId(controllerUrl.Url, identityProvider.Name);
        Name = name;
        ControllerUrl = controllerUrl;
        IdentityProvider = identityProvider;
        CaFingerprint = caFingerprint;
        ConfiguringCollective = configuringCollective;
        Priority = priority;
        Grouping = grouping;
    }

    internal static string CreateId(Uri controllerUrl, string identityProviderName)
    {
        var hash = SHA256.HashData(
            Encoding.UTF8.GetBytes($"{controllerUrl.Host.ToLowerInvariant()}:{controllerUrl.Port}|{identityProviderName}"));
        return Convert.ToHexStringLower(hash)[..IdLength];
    }

    public void UpdateIdentityProvider(IdentityProvider identityProvider) => IdentityProvider = identityProvider;

    /// <summary>
    /// True when the data a session signs in with differ, so that the session of this profile must be made anew.
    /// </summary>
    public bool SessionNeedsReload(Profile other) =>
        !ControllerUrl.Url.Equals(other.ControllerUrl.Url)
        || ControllerUrl.Spa?.Key != other.ControllerUrl.Spa?.Key
        || IdentityProvider.Name != other.IdentityProvider.Name
        || IdentityProvider.Type != other.IdentityProvider.Type;

    /// <summary>
    /// Appends " (2)", " (3)"… to the name while another profile has it.
    /// </summary>
    public void RenameIfExists(List<Profile> existing)
    {
        var baseName = Name;
        var number = 1;
        while (existing.Any(profile => !profile.Equals(this)
                                       && profile.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase)))
        {
            number++;
            Name = $"{baseName} ({number})";
        }
    }

    public string ToJsonString() => this.ToJson();

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";

    public ProfileMetaDataContract CreateOutgoingContract() => new()
    {
        Id = ExtractedId,
        Name = Name,
        Server = ControllerUrl.Url.Host,
        Idp = IdentityProvider.Name,
        ConfiguredByAdmin = !string.IsNullOrEmpty(ConfiguringCollective)
    };

    public override bool Equals(object? obj) => obj is Profile other && other.ExtractedId == ExtractedId;

    public override int GetHashCode() => ExtractedId.GetHashCode();
}
