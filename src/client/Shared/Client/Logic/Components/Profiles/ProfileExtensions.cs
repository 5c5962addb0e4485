using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles.AppConfiguration;
using Shared.Client.Logic.Components.Profiles.Types;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles;

public static class ProfileExtensions
{
    /// <returns>The stored profile, or null when it cannot be read.</returns>
    public static Profile? ToProfileSafe(this string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            return json.ToObject<Profile>();
        }
        catch (Exception e)
        {
            Log.Error($"Failed to read a stored profile: {e.Message}");
            return null;
        }
    }

    /// <returns>The stored profiles that can be read.</returns>
    public static List<Profile> ToProfilesSafe(this IEnumerable<string?> jsons) =>
        jsons.Select(json => json.ToProfileSafe())
            .Where(profile => profile is not null)
            .Select(profile => profile!)
            .ToList();

    /// <exception cref="ArgumentException">A profile link is invalid.</exception>
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<ProfileContract> profiles) =>
        profiles.Select(contract =>
        {
            Uri controllerUrl;
            ProfileUrlConfig urlConfig;
            try
            {
                controllerUrl = UrlFormatter.ValidateControllerUrl(contract.Url, [], out urlConfig);
            }
            catch (UrlException e)
            {
                throw new ArgumentException($"Invalid profile link of '{contract.Name}': {e.Message}", e);
            }

            return new ProfileConfiguration
            {
                Name = string.IsNullOrEmpty(contract.Name) ? urlConfig.ProfileName ?? controllerUrl.Host : contract.Name,
                ControllerUrl = new ControllerUrl(controllerUrl, urlConfig.Spa),
                CaFingerprint = urlConfig.CaFingerprint,
                IdentityProviderName = urlConfig.IdentityProviderName,
                Priority = contract.Priority,
                Grouping = contract.GroupId is { } groupId
                    ? new ProfileGrouping { GroupId = groupId, GroupName = contract.GroupName, Weight = contract.Weight }
                    : null
            };
        }).ToList();

    /// <returns>Configured profiles that no existing profile with the same identity provider matches.</returns>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configured,
        List<Profile> existing) =>
        configured.Where(configuration => !existing.Any(profile => Matches(configuration, profile)));

    /// <returns>Profiles of the collective whose configuration changed, made anew from their configuration.</returns>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configured,
        List<Profile> existing, string caFingerprint) =>
        existing.Where(profile => IsConfiguredBy(profile, caFingerprint))
            .Select(profile => (profile,
                configuration: configured.FirstOrDefault(configuration => Matches(configuration, profile))))
            .Where(pair => pair.configuration is not null && Differs(pair.configuration, pair.profile))
            .Select(pair => new Profile(pair.configuration!, pair.profile.IdentityProvider, caFingerprint));

    /// <returns>Profiles the user added for a controller of the collective.</returns>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this List<Profile> existing,
        ConfiguringCollectiveIdentifier collective) =>
        existing.Where(profile => profile.ConfiguringCollective is null
                                  && (collective.CaFingerprint.Equals(profile.CaFingerprint,
                                          StringComparison.InvariantCultureIgnoreCase)
                                      || profile.ControllerUrl.Url.Host.Equals(collective.Host,
                                          StringComparison.OrdinalIgnoreCase)));

    /// <returns>Profiles of the collective that its configuration no longer holds.</returns>
    public static IEnumerable<Profile> SelectRemovedProfiles(this List<Profile> existing,
        List<ProfileConfiguration> configured, string caFingerprint) =>
        existing.Where(profile => IsConfiguredBy(profile, caFingerprint)
                                  && !configured.Any(configuration => Matches(configuration, profile)));

    private static bool IsConfiguredBy(Profile profile, string caFingerprint) =>
        caFingerprint.Equals(profile.ConfiguringCollective, StringComparison.InvariantCultureIgnoreCase);

    private static bool Matches(ProfileConfiguration configuration, Profile profile) =>
        configuration.IsSameProfileAs(profile)
        && configuration.IdentityProviderName.Equals(profile.IdentityProvider.Name,
            StringComparison.InvariantCultureIgnoreCase);

    private static bool Differs(ProfileConfiguration configuration, Profile profile) =>
        configuration.Name != profile.Name
        || configuration.Priority != profile.Priority
        || configuration.Grouping?.GroupId != profile.Grouping?.GroupId
        || configuration.Grouping?.GroupName != profile.Grouping?.GroupName
        || configuration.Grouping?.Weight != profile.Grouping?.Weight
        || !string.Equals(configuration.CaFingerprint, profile.CaFingerprint,
            StringComparison.InvariantCultureIgnoreCase)
        || !configuration.ControllerUrl.Url.Equals(profile.ControllerUrl.Url)
        || configuration.ControllerUrl.Spa?.Key != profile.ControllerUrl.Spa?.Key;
}
