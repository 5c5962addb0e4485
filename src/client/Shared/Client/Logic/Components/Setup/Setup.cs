/*
 * Holds the client's profile setup state and moves profiles between secure storage, the settings
 * manager and the shared SessionCollection. Profiles persist as JSON under their ExtractedId, and
 * most changes to one are followed by a fresh StoreProfile call. Selection, addition and removal
 * of sessions are only queued on SessionCollection, and SetupIsLoading stays true while selections
 * or additions wait in that queue. User approval is read from settings at construction and gates
 * both SetupIsLoading and Created.
 */
namespace Shared.Client.Logic.Components.Setup;

using System;
using System.Collections.Generic;
using System.Linq;
using Debug;
using Exceptions;
using Extensions;
using IdentityProviders;
using IdentityProviders.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Url;
using Utility;
using Utility.Json;

public class Setup {
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly SessionCollection _sessionCollection;

    public bool Loading = true;

    /// <summary>
    /// True only once the user has approved and either Loading is still set or queued session
    /// additions or selections remain; without approval it is false even while Loading is true.
    /// </summary>
    public bool SetupIsLoading => UserApproval && (Loading || HasPendingSessionCreation);

    public bool UserApproval { get; private set; }

    public string ErrorMessage { get; set; }

    /// <summary>
    /// Requires both approval and at least one profile in the session collection.
    /// </summary>
    public bool Created => UserApproval && Profiles.Any();

    public IEnumerable<ProfileMetaDataContract> ProfileContracts => _sessionCollection.PrioritizedProfileContracts;

    public List<Profile> Profiles => _sessionCollection.Profiles;

    public Profile SelectedProfile => _sessionCollection.SelectedProfile;

    public bool AreScriptsDisabled => _settingsManager.AreScriptsDisabled;

    private bool HasPendingSessionCreation =>
        _sessionCollection.HasQueuedSessionAdditions() || _sessionCollection.HasQueuedSessionSelections();

    public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage,
        SessionCollection sessionCollection) {
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _sessionCollection = sessionCollection;

        // Approval starts from the persisted setting, so a previously approved user skips the
        // approval step.
        UserApproval = _settingsManager.HasUserApproval;
    }

    public void AcceptUserApproval() {
        UserApproval = true;
        _settingsManager.HasUserApproval = true;
    }

    public void UpdateIdentityProvider(IdentityProvider identityProvider) {
        // With no selected profile nothing is updated or persisted.
        if (SelectedProfile is null) return;

        _sessionCollection.UpdateIdentityProvider(identityProvider);

        // Re-stores the selected profile so the provider change survives a restart.
        _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
    }

    /// <summary>
    ///     Trigger CA fingerprint migration for sessions and profiles on setup/login.
    ///     This MUST be called prior to any msgpack session data transfer to the UI.
    /// </summary>
    public void Preload() => _sessionCollection.SynchronizeSessions(FetchAllProfiles());

    /// <summary>
    /// Returns null, after logging, when storage yields nothing that converts to a profile.
    /// </summary>
    private Profile? FetchProfile(string id) {
        var profile = _secureStorage.LoadProfile(id).ToProfileSafe();

        if (profile is null) {
            Log.Info($"Failed to find profile with ID '{id}'.");
            return null;
        }

        return profile;
    }

    public void SetProfile(string id) {
        try {
            var profile = FetchProfile(id);

            if (profile is null) return;

            SetProfile(profile);
            // Only the first profile restored this way becomes the startup profile; later calls
            // leave it unchanged.
            _sessionCollection.StartupProfile ??= profile;
        }
        catch (Exception e) when (e is ArgumentNullException or ErrorMessageException or FormatException
                                      or NotSupportedException or UrlException) {
            // Only the listed exception types are logged and swallowed here; any other exception
            // reaches the caller.
            Log.Error($"Restore invalid profile (ID: {id}): {e.Message}.");
        }
    }

    /// <summary>
    /// Persists the chosen id in settings, then only queues the selection; SetupIsLoading reports
    /// true until the session collection drains that queue.
    /// </summary>
    public void SetProfile(Profile profile) {
        _settingsManager.Profile = profile.ExtractedId;
        _sessionCollection.QueueSessionSelection(profile);
    }

    public List<ISessionLogic> GetSessionsForCurrentProfile() {
        var profile = _sessionCollection.SelectedProfile;

        // Requires a selected profile, since its fields are read in the filter. Because && binds
        // tighter than ||, a session matches when both groupings exist with equal GroupId, or when
        // the ExtractedIds match; a session with no grouping but the same id still matches.
        return _sessionCollection.SessionLogics
            .Where(s =>
                s.Profile.Grouping is not null
                && profile.Grouping is not null
                && s.Profile.Grouping.GroupId == profile.Grouping.GroupId
                || s.Profile.ExtractedId == profile.ExtractedId
            )
            .ToList();
    }

    /// <summary>
    ///     Must be called before changing profile url since the available sessions truly
    ///     depend on the groupId.
    /// </summary>
    public void ResetAllUnavailableAtForCurrentProfileGroup() =>
        GetSessionsForCurrentProfile().ForEach(s => {
            // Setting MinValue resets the stored unavailability time along with the login error
            // for every session in the group.
            s.UnavailableAt = DateTimeOffset.MinValue;
            s.ClearLoginErrorMessage();
        });

    public void SynchronizeProfile(Profile profile) =>
        _sessionCollection.SynchronizeProfilesMetadata([
            profile
        ]);

    public void RemoveProfile(Profile? profile) {
        if (profile is null) {
            Log.Warn("Not possible to remove non existing profiles");
            return;
        }

        Log.Info($"Removing {profile.ToLogString()}.");

        // Removal also drops the profile's credentials and the refresh token, the latter keyed by
        // identity provider name rather than profile id.
        _secureStorage.RemoveProfile(profile.ExtractedId);
        // Service mode doesn't need/store credentials.
        if (!_settingsManager.IsService) _secureStorage.RemoveCredentials(profile.ExtractedId);
        _secureStorage.RemoveOidcRefreshToken(profile.IdentityProvider.Name);
        // The session itself is only queued for removal and is dropped later by the session
        // collection.
        _sessionCollection.QueueSessionRemoval(profile);
    }

    /// <returns>All registered profiles in secure storage.</returns>
    public List<Profile> FetchAllProfiles() =>
        _secureStorage.FetchProfileIds()
            .Select(id => _secureStorage.LoadProfile(id))
            .ToProfilesSafe();

    private void SafeStoreProfile(Profile newProfile) {
        try {
            var profiles = FetchAllProfiles();

            // The existing profiles are loaded first so RenameIfExists can compare against them;
            // the id is read afterwards so it reflects any change the rename makes.
            newProfile.RenameIfExists(profiles);

            var id = newProfile.ExtractedId;
            _secureStorage.StoreProfile(id, newProfile.ToJsonString());
        }
        catch (Exception e) when (e is ArgumentNullException or FormatException or UrlException) {
            // Failures are logged and swallowed, so StoreProfile still goes on to store a supplied
            // certificate.
            Log.Error($"Failed to store profile: {e.Message}.");
        }
    }

    /// <summary>Stores profiles, certificates and device id.</summary>
    /// <exception cref="IOException"></exception>
    /// <exception cref="ErrorMessageException"></exception>
    public void StoreProfile(Profile profile, string? newCertificate = null) {
        // Providers that support remember-me take the default from settings before the profile is
        // stored.
        if (profile.IdentityProvider is IRememberMe rememberMe)
            rememberMe.RememberMe = _settingsManager.DefaultRememberMe;

        SafeStoreProfile(profile);

        if (newCertificate is not null) {
            // The certificate is keyed by the controller URL's host, which must be non-null here.
            _secureStorage.StoreCaCertificate(
                profile.ControllerUrl.Url!.Host,
                newCertificate
            );
        }
    }

    /// <summary>Finds a profile matching the provided, previously validated credentials.</summary>
    public Profile? FindProfile(Uri controllerUrl, string identityProviderName) {
        // Reloads every profile from storage on each call and returns the first whose URL equals
        // the given one and whose provider name matches exactly.
        foreach (var profile in FetchAllProfiles())
            if (profile.ControllerUrl.Url!.Equals(controllerUrl)
                && profile.IdentityProvider.Name == identityProviderName)
                return profile;

        return null;
    }

    /// <summary>
    /// The list is stored as JSON under the identifier's string form.
    /// </summary>
    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        List<ProfileContract> profiles) =>
        _secureStorage.StoreProfileConfiguration(configuringCollectiveIdentifier.ToString(), profiles.ToJson());

    /// <summary>
    ///     Deletes the persisted profile configurations.
    /// </summary>
    public void DeleteProfileConfigurations() => _secureStorage.GetAndDeleteProfileConfigurations()?.ToList();

    /// <summary>
    /// Uses the in-memory profiles and an exact, case-sensitive match, unlike the case-insensitive
    /// comparison in MigrateProfilesCaFingerprints; each matching profile is re-stored after
    /// clearing.
    /// </summary>
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint) {
        foreach (var profile in Profiles.Where(profile => profile.ConfiguringCollective == caFingerprint)) {
            Log.Info($"Removing ConfiguringCollective from {profile.ToLogString()}.");
            profile.ConfiguringCollective = null;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJsonString());
        }
    }

    public IEnumerable<(
        ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier,
        List<ProfileContract> ProfilesContracts
        )> GetAndDeleteProfileConfigurations() {
        var profileConfigurations = new List<(
            ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier,
            List<ProfileContract> ProfilesContracts
            )>();

        // A null result from storage is treated as no configurations. Each entry is parsed on its
        // own, so one malformed value is logged and skipped without losing the rest.
        foreach (var (key, value) in _secureStorage.GetAndDeleteProfileConfigurations() ??
                                    Array.Empty<(string, string)>())
            try {
                var profiles = value.ToArray<ProfileContract>();
                profileConfigurations.Add((new ConfiguringCollectiveIdentifier(key), profiles));
            }
            catch (Exception e) when (e is FormatException or global::System.Text.Json.JsonException) {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
            }

        return profileConfigurations;
    }

    /// <summary>Removes the remember me preference and persists the change.</summary>
    /// <exception cref="IOException"></exception>
    /// <exception cref="ErrorMessageException"></exception>
    public void ClearRememberMe() {
        var profile = SelectedProfile;
        var idp = profile?.IdentityProvider;

        // Returns when there is no selected profile, because a null provider does not match the
        // pattern, or when the provider lacks remember-me support.
        if (idp is not IRememberMe rememberMe) return;

        rememberMe.RememberMe = false;
        _sessionCollection.UpdateIdentityProvider(idp);

        _secureStorage.StoreProfile(SelectedProfile!.ExtractedId, SelectedProfile.ToJsonString());
    }

    public void MigrateProfilesCaFingerprints(string currentCaCertificateFingerprint,
        string nextCaCertificateFingerprint) {
        var profiles = FetchAllProfiles();
        var anyUpdate = false;

        foreach (var profile in profiles) {
            var shouldBeUpdated = false;

            // Comparison ignores case, so current "AB12" matches a stored "ab12", and that
            // profile's CaFingerprint becomes the next fingerprint.
            if (currentCaCertificateFingerprint.Equals(profile.CaFingerprint, StringComparison.InvariantCultureIgnoreCase)) {
                profile.CaFingerprint = nextCaCertificateFingerprint;
                shouldBeUpdated = true;
            }

            if (currentCaCertificateFingerprint.Equals(profile.ConfiguringCollective, StringComparison.InvariantCultureIgnoreCase)) {
                profile.ConfiguringCollective = nextCaCertificateFingerprint;
                shouldBeUpdated = true;
            }

            if (!shouldBeUpdated) continue;

            anyUpdate = true;
            // Only profiles that actually changed are written back.
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJsonString());
        }

        if (!anyUpdate) return;

        // I opted to synchronize profiles metadata manually since only when migrating sessions
        // is when profiles change. I couldn't think of a situation where profiles have changed
        // and the sessions weren't migrated.
        _sessionCollection.SynchronizeProfilesMetadata(profiles);
        // Stored profile configurations are fetched and deleted with the result discarded, only
        // after at least one profile changed.
        _ = _secureStorage.GetAndDeleteProfileConfigurations();
    }

    public void ReloadProfilesForWeb() {
        // Clears secure storage before dropping sessions, so nothing stored is left to repopulate
        // them.
        _secureStorage.Wipe();
        _sessionCollection.ClearSessions();
    }
}
