/*
 * Tracks the session logic objects for profiles, plus three concurrent work queues (selections,
 * additions, removals) that are drained elsewhere through the TryDequeue methods.
 * SynchronizeSessions compares incoming profiles with live sessions: unknown profiles become
 * queued additions, and profiles needing a reload get a removal plus an addition. Addition and
 * selection entries are keyed by ExtractedId, so a newer entry for the same id overwrites the
 * older one, and they are dequeued oldest timestamp first. The read-only views (Profiles,
 * ProfileGroups, PrioritizedProfileContracts, GetFirstPrioritizedProfile) are rebuilt on every
 * access from live sessions and queued profiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class SessionCollection
{
    public event Action<ISessionLogic> OnSessionChanging;
    public event StartProfileSwitchDelegate OnStartProfileSwitch;

    public readonly List<ISessionLogic> SessionLogics = [];
    private ISessionLogic _currentSessionLogic;

    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            // Handlers run before the field is written, so they receive the new session as the
            // argument while CurrentSessionLogic still returns the old one.
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    /// <summary>
    /// Keeps one session per group, keyed by group name or, when ungrouped, by profile name: the
    /// current session if it is in the group, else the first suspended one, else the first. Sorting
    /// is by ConfiguringCollective descending, case-insensitive, with null mapped to "", so
    /// collectives "B", "A" and none come out as B, A, none. Ties are then broken by Priority
    /// ascending and then by Name, case-insensitive.
    /// </summary>
    private         IEnumerable<ISessionLogic> PrioritizedSessionLogics =>
        SessionLogics
            .GroupBy
            (
                x =>
                    x.Profile.Grouping?.GroupName ?? x.Profile.Name
            )
            .Select
            (
                x =>
                    x.FirstOrDefault
                    (
                        y =>
                            y == CurrentSessionLogic
                    )
                    ?? x.FirstOrDefault
                    (
                        y =>
                            GetSessionState(y) == SessionState.Suspended
                    )
                    ?? x.First()
            ).OrderByDescending
            (
                profileLogic =>
                    profileLogic.Profile.ConfiguringCollective ?? "",
                StringComparer.InvariantCultureIgnoreCase
            )
            .ThenBy
            (
                profileLogic =>
                    profileLogic.Profile.Priority
            )
            .ThenBy
            (
                profileLogic =>
                    profileLogic.Profile.Name,
                StringComparer.InvariantCultureIgnoreCase
            );

    public Profile StartupProfile { get; set; }

    /// <summary>
    /// Unites profiles from live sessions and from both pending queues, with duplicates removed by
    /// Profile equality; queued removals are not subtracted.
    /// </summary>
    public List<Profile> Profiles =>
        SessionLogics
            .Select
            (
                logic =>
                    logic.Profile
            )
            .Concat(_queuedSessionSelections.Values.Select
            (
                x =>
                    x.profile
            ))
            .Concat(_queuedSessionAdditions.Values.Select
            (
                x =>
                    x.profile
            ))
            .Distinct()
            .ToList();

    /// <summary>
    /// Groups by GroupId rather than by group name, which PrioritizedSessionLogics uses; ungrouped
    /// profiles are left out.
    /// </summary>
    public Dictionary<Guid, List<ProfileGroupInformation>> ProfileGroups =>
        Profiles
            .Where
            (
                profile =>
                    profile.Grouping != null
            )
            .GroupBy
            (
                profile =>
                    profile.Grouping.GroupId
            )
            .ToDictionary
            (
                group =>
                    group.Key,
                group =>
                    group.Select
                    (
                        profile =>
                            new ProfileGroupInformation
                            {
                                ProfileId = profile.ExtractedId,
                                ProfileName = profile.Name,
                                Weight = profile.Grouping.Weight
                            }
                    ).ToList()
            );

    /// <summary>
    /// The ProfileGroups indexer finds its key because every session profile is part of Profiles,
    /// so any grouped one yields an entry. Note that ProfileGroups, and with it Profiles, is
    /// rebuilt for each grouped item enumerated.
    /// </summary>
    public IEnumerable<ProfileMetaDataContract> PrioritizedProfileContracts =>
        PrioritizedSessionLogics
            .Select
            (
                profileLogic =>
                {
                    Profile profile = profileLogic.Profile;
                    return new ProfileMetaDataContract
                    {
                        Id = profile.ExtractedId,
                        Name = profile.Grouping?.GroupName ?? profile.Name,
                        State = GetSessionState(profileLogic),
                        Server = profile.ControllerUrl.Url.Host,
                        Idp = profile.IdentityProvider.Name,
                        ConfiguredByAdmin = !string.IsNullOrEmpty(profile.ConfiguringCollective),
                        ProfilesInGroup = profile.Grouping != null
                            ? ProfileGroups[profile.Grouping.GroupId]
                            : null
                    };
                }
            );

    public Profile SelectedProfile => CurrentSessionLogic?.Profile;

    /// <summary>
    /// Active is decided by ExtractedId, not by Profile equality, so any session sharing the
    /// selected profile's id counts as Active. Otherwise Idle or Disconnecting maps to Idle and
    /// every other status to Suspended.
    /// </summary>
    private SessionState GetSessionState(ISessionLogic sessionLogic)
    {
        if (SelectedProfile?.ExtractedId == sessionLogic.Profile.ExtractedId)
        {
            return SessionState.Active;
        }

        return sessionLogic.ConnectionStatus is Components.Ui.ConnectionStatus.Idle or Components.Ui.ConnectionStatus.Disconnecting
            ? SessionState.Idle
            : SessionState.Suspended;
    }

    /// <summary>
    /// Keyed by ExtractedId; the timestamp only orders dequeuing in TryDequeueProfile.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Profile profile, DateTimeOffset timeStamp)>
        _queuedSessionSelections = [];

    private readonly ConcurrentDictionary<string, (Profile profile, DateTimeOffset timeStamp)>
        _queuedSessionAdditions = [];

    /// <summary>
    /// Holds session objects rather than profiles and does not deduplicate, so the same session can
    /// be enqueued twice.
    /// </summary>
    private readonly ConcurrentQueue<ISessionLogic> _queuedSessionRemovals = [];

    public void QueueSessionRemoval(Profile profile)
    {
        // Pending selections and additions are dropped first, so a profile being removed is
        // neither reselected nor recreated afterwards.
        var selectionRemoved = _queuedSessionSelections.TryRemove
            (profile.ExtractedId, out _);

        var additionRemoved = _queuedSessionAdditions.TryRemove
            (profile.ExtractedId, out _);
        
        var existingLogic = SessionLogics.FirstOrDefault
        (
            logic =>
                logic.Profile.Equals(profile)
        );

        if (existingLogic is null)
        {
            // Warns only when the profile was found nowhere: not live and not in either pending
            // queue.
            if (!selectionRemoved && !additionRemoved)
            {
                Log.Warn
                (
                    "The profile attempted to be removed (" + profile.ToLogString() + ") doesn't exist."
                );
            }

            return;
        }
        
        _queuedSessionRemovals.Enqueue(existingLogic);
    }

    public void QueueSessionSelection(Profile profile)
    {
        // Fires on every call, even when the profile is null or no selection ends up queued.
        OnStartProfileSwitch?.Invoke();
        // A selection is skipped while an equal profile waits in the removal queue, since that
        // session is about to go away.
        if (profile is not null && _queuedSessionRemovals.All(logic =>
                !logic.Profile.Equals(profile)))
        {
            _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
        }
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic session) =>
        _queuedSessionRemovals.TryDequeue(out session);

    public bool TryDequeueSessionAddition(out Profile profile) =>
        TryDequeueProfile(_queuedSessionAdditions, out profile);

    public bool TryDequeueSessionSelection(out Profile profile) =>
        TryDequeueProfile(_queuedSessionSelections, out profile);

    /// <summary>
    /// Works on a ToList snapshot so ordering is not disturbed by concurrent writers, then picks
    /// the entry with the earliest timestamp.
    /// </summary>
    private static bool TryDequeueProfile
    (
        ConcurrentDictionary<string, (Profile profile, DateTimeOffset timeStamp)> collection,
        out Profile profile
    )
    {
        var oldest = collection
            .ToList()
            .OrderBy
            (
                x =>
                    x.Value.timeStamp
            )
            .FirstOrDefault();

        // An empty collection yields the default pair, which is how "nothing queued" is detected.
        if (oldest.Equals(default(KeyValuePair<string, (Profile profile, DateTimeOffset timeStamp)>)))
        {
            profile = null;
        }
        else
        {
            profile = oldest.Value.profile;
            // TryRemove with the whole pair deletes only if the stored value is unchanged. If the
            // id was re-queued with a newer timestamp in the meantime, that newer entry stays, yet
            // the older profile is still returned.
            collection.TryRemove(oldest);
        }

        return profile is not null;
    }

    public bool HasQueuedSessionSelections() => !_queuedSessionSelections.IsEmpty;

    public bool HasQueuedSessionAdditions() => !_queuedSessionAdditions.IsEmpty;

    /// <summary>
    /// Uses StartupProfile as the reference profile for grouping and collective matching.
    /// </summary>
    public Profile GetFirstPrioritizedProfile() => GetFirstPrioritizedProfile(StartupProfile);

    /// <summary>
    /// Candidates are queued additions plus live sessions, not queued selections, sorted like
    /// PrioritizedSessionLogics but without reducing to one per group. The first candidate in the
    /// reference profile's group wins, else the first with the same collective key, else the first
    /// overall; the result is null when there are no candidates.
    /// </summary>
    public Profile GetFirstPrioritizedProfile(Profile currentProfile)
    {
        var prioritizedProfiles = _queuedSessionAdditions.Values.Select
                (
                    x =>
                        x.profile
                )
                .Concat
                (
                    SessionLogics.Select
                    (
                        x =>
                            x.Profile
                    )
                )
                .OrderByDescending
                (
                    profile =>
                        profile.ConfiguringCollective ?? "",
                    StringComparer.InvariantCultureIgnoreCase
                )
                .ThenBy
                (
                    profile =>
                        profile.Priority
                )
                .ThenBy
                (
                    profile =>
                        profile.Name,
                    StringComparer.InvariantCultureIgnoreCase
                )
                .ToList();

        // The collective key falls back to CaFingerprint, so ungrouped profiles with no collective
        // still match others from the same CA; e.g. a current profile with fingerprint X matches a
        // candidate whose ConfiguringCollective is null and CaFingerprint is X.
        string currentCollective = currentProfile?.ConfiguringCollective ?? currentProfile?.CaFingerprint;

        return GetCurrentGroupingProfile(prioritizedProfiles, currentProfile)
               ?? GetConfigureCollectiveProfile(prioritizedProfiles, currentCollective)
               ?? prioritizedProfiles.FirstOrDefault();
    }

    private Profile GetCurrentGroupingProfile(List<Profile> prioritizedProfiles, Profile currentProfile) =>
        prioritizedProfiles.FirstOrDefault(x => currentProfile?.Grouping != null && x.Grouping?.GroupId == currentProfile.Grouping.GroupId);

    private Profile GetConfigureCollectiveProfile(List<Profile> prioritizedProfiles, string currentCollective) =>
        prioritizedProfiles.FirstOrDefault(x => currentCollective != null && (x.ConfiguringCollective ?? x.CaFingerprint) == currentCollective);

    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        // Ungrouped: the list always has one element, which is null when no session matched and
        // the method returns false.
        if (profile.Grouping == null)
        {
            var result = TryGetSessionLogic(profile, out var sessionLogic);
            sessionLogics = [ sessionLogic ];
            return result;
        }

        // Grouped: returns every session sharing the GroupId, which need not include a session for
        // the given profile itself.
        sessionLogics = SessionLogics.Where
            (
                logic =>
                    profile.Grouping.GroupId == logic.Profile.Grouping?.GroupId
            )
            .ToList();

        return sessionLogics.Any();
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find
        (
            otherProfileLogic =>
                otherProfileLogic.Profile.Equals(profile)
        );
        return sessionLogic != null;
    }

    public void UpdateIdentityProvider(IdentityProvider provider)
    {
        SelectedProfile?.UpdateIdentityProvider(provider);
    }

    /// <summary>
    /// Copies metadata onto matching live profiles in place, including ControllerUrl.Spa; unlike
    /// SynchronizeSessions, unknown profiles are ignored rather than queued.
    /// </summary>
    public void SynchronizeProfilesMetadata(List<Profile> profiles)
    {
        foreach (var profile in profiles)
        {
            if (!TryGetSessionLogic(profile, out var sessionLogic))
            {
                Log.Info($"'{profile.Name}' is a new profile, no need to synchronize metadata.");
                continue;
            }

            sessionLogic.Profile.CaFingerprint = profile.CaFingerprint;
            sessionLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
            sessionLogic.Profile.Priority = profile.Priority;
            sessionLogic.Profile.Grouping = profile.Grouping;
            sessionLogic.Profile.Name = profile.Name;
            sessionLogic.Profile.ControllerUrl.Spa = profile.ControllerUrl.Spa;
        }
    }
    public void SynchronizeSessions(List<Profile> profiles)
    {
        foreach (var profile in profiles)
        {
            if (!TryGetSessionLogic(profile, out var sessionLogic))
            {
                _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                continue;
            }

            // A reload replaces the session: the old one is queued for removal and the new profile
            // for addition under the same id.
            if (sessionLogic.Profile.SessionNeedsReload(profile))
            {
                _queuedSessionRemovals.Enqueue(sessionLogic);
                _queuedSessionAdditions[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);

                // If the replaced session was current, it is queued for selection again so the
                // user lands on the new session once it is created.
                if (CurrentSessionLogic?.Profile.Equals(profile) == true)
                {
                    _queuedSessionSelections[profile.ExtractedId] = (profile, DateTimeOffset.UtcNow);
                }
            }
            else
            {
                // Without a reload, the fields are updated in place; ControllerUrl.Spa is not
                // copied here.
                sessionLogic.Profile.CaFingerprint = profile.CaFingerprint;
                sessionLogic.Profile.Priority = profile.Priority;
                sessionLogic.Profile.ConfiguringCollective = profile.ConfiguringCollective;
                sessionLogic.Profile.Grouping = profile.Grouping;
                sessionLogic.Profile.Name = profile.Name;
            }
        }
    }

    /// <summary>
    /// Only live sessions are disposed and cleared; the pending queues and CurrentSessionLogic keep
    /// their contents.
    /// </summary>
    public void ClearSessions()
    {
        Log.Info("Clearing sessions.");
        foreach (var sessionLogic in SessionLogics)
        {
            sessionLogic.Dispose();
        }

        SessionLogics.Clear();
    }
}
