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
    /// Same controller and same profile name; the identity provider may differ.
    /// </summary>
    public bool IsSameProfileAs(Profile profile) =>
        ControllerUrl.Url.Host.Equals(profile.ControllerUrl.Url.Host, StringComparison.OrdinalIgnoreCase)
        && ControllerUrl.Url.Port == profile.ControllerUrl.Url.Port
        && Name.Equals(profile.Name, StringComparison.InvariantCultureIgnoreCase);

    public string ToLogString() =>
        $"profile configuration '{Name}' ({ControllerUrl.Url.Host}, identity provider '{IdentityProviderName}')";
}
