using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles.Types;

namespace Shared.Client.Logic.Components.Profiles.AppConfiguration;

/// <summary>
/// A profile as the configuring collective delivers it, before its identity provider is fetched.
/// </summary>
public class ProfileConfiguration
{
    public string Name { get; init; }

    public ControllerUrl ControllerUrl { get; init; }

    public string? CaFingerprint { get; init; }

    public string IdentityProviderName { get; init; }

    public int Priority { get; init; }

    public ProfileGrouping? Grouping { get; init; }

    /// <summary>
    /// The profile this configuration would be stored as: same id (controller and identity provider); the name may differ.
    /// </summary>
    public bool IsSameProfileAs(Profile profile) =>
        Profile.CreateId(ControllerUrl.Url, IdentityProviderName) == profile.ExtractedId;

    public string ToLogString() =>
        $"profile configuration '{Name}' ({ControllerUrl.Url.Host}, identity provider '{IdentityProviderName}')";
}
