/*
 * Keeps the client's profile setup in step with stored settings, user actions and profile
 * configurations pushed by configuring collectives. Public "Async" methods only wrap work in cold
 * tasks and put them on a shared FIFO queue. The work itself runs later, one task at a time, on
 * whatever thread calls Process, which runs each queued task synchronously. Callers get UI hooks
 * from two events: OnSetupWillBeUpdated fires when work is queued, and OnSetupUpdated fires after
 * each task. In service or web mode, Process also re-runs setup retrieval on a retry timer
 * whenever the queue is idle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Profiles.AppConfiguration;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Setup
{
public class SetupLogic
{
    /// <summary>
    /// Raised when work is queued, before it runs, so listeners can show a pending state.
    /// </summary>
    public event Action OnSetupWillBeUpdated;
    public event SetupUpdated OnSetupUpdated;
    public event InitializeSetupResult OnInitializeSetupResult;
    public delegate void InitializeSetupResult(string errorMessage);
    public delegate void SetupUpdated();

    /// <summary>
    /// Set once stored default profile URLs have been turned into profiles during initial setup.
    /// </summary>
    public bool WillMigrate { get; private set; }
    /// <summary>
    /// Starts inactive; RetrieveSetupAsync arms it for service or web mode, and a successful
    /// CreateProfile resets it.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;
    /// <summary>
    /// Holds unstarted tasks; only Process starts them, so queued work never runs concurrently.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new ConcurrentQueue<Task>();
    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;

    public SetupLogic(Setup setup, ISettingsManager settingsManager,
        Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;

        _headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);

        // Only queues the retrieval; nothing is loaded until Process is first called.
        RetrieveSetupAsync();
    }

    public void RetrieveSetupAsync()
    {
        _taskProcessingQueue.Enqueue(new Task(() =>
        {
            // Headless modes arm the retry timer so Process can call this method again if setup
            // stays incomplete.
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }

            // Pending collective configurations are applied before Preload so the loaded profile
            // list includes them.
            ApplyProfileConfigurationsFromDisk();
            _currentSetup.Preload();
            var profileIds = _currentSetup.Profiles
                .Select(p => p.ExtractedId)
                .ToList();
            var selectedProfile = _settingsManager.Profile;

            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
            }
            else
            {
                // A remembered profile id that no longer exists falls back to the first loaded
                // profile, and that choice is written back to settings.
                if (!profileIds.Contains(selectedProfile))
                {
                    var firstProfile = profileIds.First();
                    _settingsManager.Profile = firstProfile;
                    selectedProfile = firstProfile;
                }

                _currentSetup.SetProfile(selectedProfile);
            }
        }));

        OnSetupWillBeUpdated?.Invoke();
    }

    /// <summary>
    /// Builds profiles from URLs kept in settings when no profiles exist yet, and reports the
    /// outcome through OnInitializeSetupResult (null means no error).
    /// </summary>
    private void InitializeSetup()
    {
        _currentSetup.ErrorMessage = null;

        // The legacy single controller URL is appended after the default list; a null or empty
        // entry is filtered out below.
        var defaultProfileUrlStrings = _settingsManager.DefaultProfiles ?? new List<string>();
        var defaultLegacyUrlString = _settingsManager.ControllerUrl?.ToString();
        var profileUrlStrings = defaultProfileUrlStrings
            .Append(defaultLegacyUrlString)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x))
            .ToList();
        // CheckProfile records an error message for every URL it rejects, so a message may already
        // be set at this point.
        var noStoredProfile = !profileUrlStrings.Any();

        if (noStoredProfile)
        {
            Log.Info("No setup is stored.");
            // For example, two configured URLs that both fail validation leave the second
            // failure's message, and ??= keeps it instead of the generic invalid-URL text.
            if (defaultProfileUrlStrings.Any() || !string.IsNullOrEmpty(defaultLegacyUrlString))
            {
                _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
            }
            else
            {
                OnInitializeSetupResult?.Invoke("No profiles configured.");
            }

            return;
        }

        Log.Info("Found stored default profile(s).");
        // From here on, a failure in one URL is recorded but does not stop the others from being
        // created.
        WillMigrate = true;
        var profiles = new List<Profile>();
        foreach (var urlString in profileUrlStrings)
        {
            try
            {
                var profile = CreateProfile(urlString);
                profiles.Add(profile);
            }
            catch (ErrorMessageException e)
            {
                _currentSetup.ErrorMessage = e.ErrorMessage.Message;
            }
        }

        if (profiles.Count > 0)
        {
            _currentSetup.Preload();
            // Prefers the profile whose id matches the one remembered in settings; otherwise the
            // last profile created wins.
            var defaultProfile = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile) ??
                                 profiles.Last();
            _currentSetup.SetProfile(defaultProfile);
        }

        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    /// <summary>
    /// Validates a URL against the collectives that currently control profiles. On failure it
    /// returns false and leaves the user-friendly message in the setup's ErrorMessage.
    /// </summary>
    private bool CheckProfile(string url)
    {
        try
        {
            _ = UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            if (e.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration " +
                         "still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(e.Message);
            }


            _currentSetup.ErrorMessage = e.UserFriendlyError;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The awaiter completes only after Process has run the task.
    /// </summary>
    public TaskAwaiter AcceptUserApprovalAsync()
    {
        var task = new Task(() => _currentSetup.AcceptUserApproval());
        _taskProcessingQueue.Enqueue(task);
        return task.GetAwaiter();
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
        => _currentSetup.FindProfile(controllerUrl, identityProviderName);

    public IList<Profile> ListProfiles() => _currentSetup.FetchAllProfiles();

    /// <summary>
    /// Creates, selects and synchronizes a new profile on the queue; a failure surfaces when the
    /// awaiter's result is read, because RunSynchronously stores the exception in the task.
    /// </summary>
    public TaskAwaiter<Profile> CreateNewProfileAsync(string url)
    {
        OnSetupWillBeUpdated?.Invoke();

        var task = new Task<Profile>(() =>
        {
            var profile = CreateProfile(url);
            _currentSetup.SetProfile(profile);
            _currentSetup.SynchronizeProfile(profile);
            return profile;
        });
        _taskProcessingQueue.Enqueue(task);

        return task.GetAwaiter();
    }

    /// <summary>
    /// Validates the URL, contacts the controller to get its identity provider and certificate,
    /// then stores the profile.
    /// </summary>
    private Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // The configuring collectives of existing profiles are passed to validation, so a URL
            // can be rejected while a collective controls profiles.
            var configuringCollectives = _currentSetup.FetchAllProfiles()
                .Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            var validatedUrl = UrlFormatter.ValidateControllerUrl(
                url, configuringCollectives, out var urlConfig);

            var controllerUrl = new ControllerUrl(validatedUrl, urlConfig.Spa);

            using var controllerLoginApi = _controllerLoginApiFactory();

            controllerLoginApi.InitializeController(controllerUrl, urlConfig.CaFingerprint,
                urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint,
                out var identityProvider, out var controllerCertificatePem, out var nextCaFingerprint);

            // Without an explicit name, the name is host and provider joined by a dash, e.g. host
            // "ctl" and provider "idp" give "ctl-idp".
            var profileName = urlConfig.ProfileName ?? $"{validatedUrl.Host}-{identityProvider.Name}";
            // A next CA fingerprint returned by the controller takes precedence over the one from
            // the URL.
            var profile = new Profile(profileName, controllerUrl, nextCaFingerprint ?? urlConfig.CaFingerprint,
                identityProvider);

            _currentSetup.StoreProfile(profile, controllerCertificatePem);
            _headlessRetryTimer.Reset();

            return profile;
        }
        catch (UrlException e)
        {
            // URL problems become ErrorMessageException carrying the user-facing text, which
            // InitializeSetup catches per URL.
            Log.Info(e.Message);
            throw new ErrorMessageException(e.UserFriendlyError);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to create profile: {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// The returned task finishes only once Process runs it.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var task = new Task(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);

        OnSetupWillBeUpdated?.Invoke();
        return task;
    }

    /// <summary>
    /// Each collective's stored configuration is applied separately, so an error in one is logged
    /// and the next one is still applied.
    /// </summary>
    private void ApplyProfileConfigurationsFromDisk()
    {
        foreach (var (configuringCollectiveIdentifier, storedProfileConfigurations) in
                 _currentSetup.GetAndDeleteProfileConfigurations())
        {
            try
            {
                ApplyProfileConfiguration(storedProfileConfigurations.ToProfileConfigurations(),
                    configuringCollectiveIdentifier);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Decides what to do with a collective's delivered profile settings. It returns true only when
    /// a non-silent configuration has been stored for later application, so the caller can prompt
    /// about it.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        // The collective gave up control: its fingerprint is removed from its profiles and from
        // the admin-controlled list in settings.
        if (!profileSettings.ControlledByAdmin)
        {
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives =
                _settingsManager.ProfilesControlledByAdminCollectives
                    .RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }

        var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();

        var existingProfiles = _currentSetup.Profiles;

        try
        {
            // When everything already matches, the delivered configuration simply did not change.
            if (!configuredProfiles.SelectNewProfiles(existingProfiles).Any() &&
                !configuredProfiles.SelectProfilesToBeUpdated(existingProfiles,
                    configuringCollectiveIdentifier.CaFingerprint).Any() &&
                !existingProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() &&
                !existingProfiles.SelectRemovedProfiles(configuredProfiles,
                    configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                _currentSetup.DeleteProfileConfigurations();
                return false;
            }

            // Direct application is queued and returns false; otherwise the configuration is saved
            // for ApplyProfileConfigurationsFromDisk.
            if (applyProfilesDirectly)
            {
                ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier);
            }
            else
            {
                _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier,
                    profileSettings.Profiles);
                return !profileSettings.Silent;
            }
        }
        catch (ArgumentException e)
        {
            Log.Error($"Failed to receive profile configuration: {e.Message}");
        }

        return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier);
        });
        _taskProcessingQueue.Enqueue(task);
        return task;
    }

    /// <summary>
    /// Reconciles existing profiles with a collective's configured list. New ones are created,
    /// changed ones updated, and ones no longer configured removed.
    /// </summary>
    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");
        // The collective is marked as controlling profiles before any changes, which affects later
        // URL validation in CheckProfile.
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager
            .ProfilesControlledByAdminCollectives
            .AddIfNotPresent(
                configuringCollectiveIdentifier.CaFingerprint);

        var existingProfiles = _currentSetup.FetchAllProfiles().ToList();
        var modifiedProfiles = new List<Profile>();
        var toBeCreated = new List<ProfileConfiguration>();

        var newProfiles = configuredProfiles.SelectNewProfiles(existingProfiles);
        var updateProfiles =
            configuredProfiles.SelectProfilesToBeUpdated(existingProfiles,
                configuringCollectiveIdentifier
                    .CaFingerprint);
        var addedProfilesByUser =
            existingProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        var removedProfiles =
            existingProfiles.SelectRemovedProfiles(configuredProfiles,
                configuringCollectiveIdentifier
                    .CaFingerprint).ToList();

        toBeCreated.AddRange(newProfiles);
        modifiedProfiles.AddRange(updateProfiles);

        // Profiles the user added that a collective also covers are resolved by matching on
        // profile identity, not on name alone.
        foreach (var profile in addedProfilesByUser)
        {
            // We handle a profile (name) being added both by the user, and from the configuring collective.
            // altough profile name should be unique, it isn't a requirement so we cant assume that the profile name
            // exists by checking the name alone.
            var configuredProfile = configuredProfiles.FirstOrDefault(configuredProfile =>
                configuredProfile.IsSameProfileAs(profile));
            if (configuredProfile == null)
            {
                // The user added the profile both manually and via collective configuration.
                // As the profile is no longer coming from the collective, it should be removed.
                removedProfiles.Add(profile);
            }
            else
            {
                // Provider names are compared case-insensitively, so "IdP" and "idp" count as the
                // same and only update the stored profile.
                if (profile.IdentityProvider.Name.Equals(configuredProfile.IdentityProviderName,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    // A profile with the same controller and same idp stays the same
                    modifiedProfiles.Add(new Profile(configuredProfile, profile.IdentityProvider,
                        configuringCollectiveIdentifier.CaFingerprint));
                }
                else
                {
                    // If the configuration contains a modified idp name we need to initialize the new profile.
                    toBeCreated.Add(configuredProfile);
                }
            }
        }

        foreach (var profile in toBeCreated)
        {
            Log.Info($"Initializing new {profile.ToLogString()}.");
            InitializeAndStoreProfile(profile, configuringCollectiveIdentifier.CaFingerprint);
        }

        // Removals are queued as separate tasks; the running Process loop dequeues them after this
        // task finishes.
        foreach (var profile in removedProfiles)
        {
            Log.Info($"Adding {profile.ToLogString()} to remove queue.");
            RemoveProfileAsync(profile);
        }

        foreach (var profile in modifiedProfiles)
        {
            Log.Info($"Updating {profile.ToLogString()}.");
            _currentSetup.StoreProfile(profile);
        }

        // Reloads the setup after storing, then discards any stored configurations because they
        // are now applied.
        _currentSetup.Preload();
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    /// <summary>
    /// Contacts the controller for a configured profile and stores it, tagged with the configuring
    /// collective's fingerprint. An exception stops the rest of the calling reconciliation.
    /// </summary>
    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollective)
    {
        // No next fingerprint is passed, and any returned one is discarded, so the configured CA
        // fingerprint is kept.
        string? nextFingerprint = null;
        using var controllerLoginApi = _controllerLoginApiFactory();
        controllerLoginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint,
            profile.IdentityProviderName, nextFingerprint,
            out var identityProvider, out var controllerCertificatePem, out _);
        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollective),
            controllerCertificatePem);
    }

    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            // The comparison runs when the task executes, so it sees selection changes made by
            // tasks queued earlier.
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
            }
            else
                _currentSetup.SetProfile(profileId);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    /// Re-applies the current selection, for example to reload its data; it does nothing without a
    /// selected id or with a default Grouping.
    /// </summary>
    public void RefreshSelectedProfileAsync()
    {
        if (_currentSetup.SelectedProfile?.ExtractedId == null ||
            _currentSetup.SelectedProfile.Grouping == default
           )
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            // Checked again inside the task because queued work may have cleared the selection
            // before this runs.
            if (_currentSetup.SelectedProfile == null)
            {
                throw new NoNullAllowedException("SelectedProfile is null");
            }

            _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    /// Returns true when the latest unavailability among the current profile group's sessions is
    /// more than five minutes old, e.g. 6 minutes ago gives true and 3 minutes ago gives false.
    /// </summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        var lastUnavailableTimeForCurrentProfileGroup =
            _currentSetup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt);
        return (DateTimeOffset.Now - lastUnavailableTimeForCurrentProfileGroup).TotalMinutes > 5;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup() =>
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();

    /// <summary>
    /// Queued rather than immediate so removal happens in order with other setup changes.
    /// </summary>
    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() => { _currentSetup.RemoveProfile(profile); });
        _taskProcessingQueue.Enqueue(task);
    }

    /// <summary>
    /// Runs all queued work and returns true only when the queue is empty and the setup has been
    /// created.
    /// </summary>
    public bool Process(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            // The loop also picks up tasks queued by tasks running in it, such as removals or a
            // nested RetrieveSetupAsync.
            while (_taskProcessingQueue.TryDequeue(out var task))
            {
                // Exceptions thrown by the delegate are stored in the task, so one failing task
                // does not stop the loop.
                task.RunSynchronously();
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            // Returning early here skips clearing the Loading flag until the timer fires or work
            // arrives.
            if (!_headlessRetryTimer.HasTimedOut(currentTime)) return false;
            RetrieveSetupAsync();
        }

        // Loading is cleared only once a call finds the queue fully drained.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }

        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }
    
    /// <summary>
    /// Ignored while loading. Otherwise any queued but not-yet-run work is discarded before the
    /// profiles are reloaded and setup is retrieved again.
    /// </summary>
    public void ReloadProfilesForWebAsync()
    {
        if(_currentSetup.Loading) return;
        
        _taskProcessingQueue.Clear();
        
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            Log.Info("Reloading profiles.");
            _currentSetup.ReloadProfilesForWeb();
            RetrieveSetupAsync();
        });
        _taskProcessingQueue.Enqueue(task);
    }
}
}
