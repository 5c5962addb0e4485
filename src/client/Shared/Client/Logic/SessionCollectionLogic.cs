/*
 * Manages the session logics held in a shared SessionCollection and keeps one of them current.
 * Each ProcessAsync tick drains the collection's queues in order (removals, then additions, then
 * profile selections). If no session is current, it falls back to the highest-prioritized profile,
 * then runs idle handling and the current session. A switch suspends a logged-in current session,
 * finds or creates the logics for the target profile and lets them pick one under a token that
 * AbortProfileSelection can cancel. State events fire before and after the switch. The list and
 * current session live in the collection, so this class itself only holds the selection token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Components.Profiles.Types;

namespace Shared.Client.Logic
{
    public class SessionCollectionLogic : IDisposable
    {
        private readonly SessionLogicFactory sessionLogicFactory;
        private readonly SessionCollection sessionCollection;
        private readonly IClientIdleLogic idleLogic;
        /// <summary>
        /// Exists only while ProcessSwitchSessionAsync runs: it is created at the start of a switch
        /// and disposed and set to null in its finally block.
        /// </summary>
        private CancellationTokenSource _profileSelectionCts;

        public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
        {
            this.sessionLogicFactory = sessionLogicFactory;
            this.sessionCollection = sessionCollection;
            this.idleLogic = idleLogic;
        }

        public event System.Action? OnSendCurrentState;
        public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;
        public event Action<string>? OnProfileSelected;

        private List<ISessionLogic> SessionLogics => sessionCollection.SessionLogics;

        private ISessionLogic? CurrentSessionLogic
        {
            set => sessionCollection.CurrentSessionLogic = value;
            get => sessionCollection.CurrentSessionLogic;
        }

        public void AbortProfileSelection()
        {
            _profileSelectionCts?.Cancel();
        }

        /// <summary>
        /// A null token gives null == false, which is false, so outside a switch only queued
        /// selections make this true.
        /// </summary>
        public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || sessionCollection.HasQueuedSessionSelections();

        public bool IsFallbackSession()
        {
            // A null session, profile or grouping yields a null weight, which is not equal to 0,
            // so the result is false.
            return CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;
        }

        public DateTimeOffset GetFirstUnavailableAtInGroup()
        {
            Profile? profile = CurrentSessionLogic.Profile;
            // Looks up the logics the collection maps to the current profile and takes their
            // earliest UnavailableAt, or MinValue when the lookup fails.
            return sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic> sessionLogics) ? sessionLogics.Min(s => s.UnavailableAt) : DateTimeOffset.MinValue;
        }

        public async Task<bool> ProcessAsync(Time currentTime)
        {
            // Removals go first because removing the current session queues a replacement
            // selection, which the selection loop below handles in the same tick.
            while (sessionCollection.TryDequeueSessionRemoval(out var sessionRemoval))
            {
                RemoveSession(sessionRemoval);
            }

            // Additions run before selections so a profile queued for both is found by
            // FindOrCreateSessionLogicsAsync rather than created twice.
            while (sessionCollection.TryDequeueSessionAddition(out var sessionAddition))
            {
                // The returned logic is not needed here because creation already adds it to the
                // collection's list.
                _ = await CreateSessionLogicAsync(sessionAddition);
            }

            while (sessionCollection.TryDequeueSessionSelection(out var sessionSelection))
            {
                await ProcessSwitchSessionAsync(currentTime, sessionSelection);
            }

            if (CurrentSessionLogic == null)
            {
                var priorProfile = sessionCollection.GetFirstPrioritizedProfile();
                if (priorProfile != null)
                {
                    Log.Info("No current session logic, selecting the highest prioritized profile.");
                    await ProcessSwitchSessionAsync(currentTime, priorProfile);
                }
            }

            if (CurrentSessionLogic == null)
            {
                return false;
            }

            // Idle handling receives every session logic, not only the current one.
            await idleLogic.ProcessAsync(currentTime, SessionLogics);

            await CurrentSessionLogic.ProcessAsync(currentTime);

            return true;
        }

        private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
        {
            Log.Info($"Switching to {profile.ToLogString()}");
            // A fresh token per switch lets AbortProfileSelection cancel only the selection now in
            // progress.
            _profileSelectionCts = new CancellationTokenSource();

            // Sent while the token is live, so listeners see ProfileSelectionOngoing as true.
            OnSendCurrentState?.Invoke();
            // Kept to decide in the finally block whether the login error should be cleared.
            string? previousProfileId = CurrentSessionLogic?.Profile?.ExtractedId;

            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            {
                Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
                await CurrentSessionLogic.SuspendAsync(false);

                // Gives the suspended session one more processing pass while it is still current.
                await CurrentSessionLogic!.ProcessAsync(currentTime);
            }

            var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

            try
            {
                // Cancelling the token throws OperationCanceledException here, leaving
                // CurrentSessionLogic unchanged.
                CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
                if (CurrentSessionLogic == null)
                {
                    Log.Info("No previous profile. Selecting profile in group.");
                    // Stops an aborted selection from leaving no session at all when there was
                    // none before.
                    CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                }
            }
            finally
            {
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;
                if (CurrentSessionLogic?.Profile?.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }
                // The login error is cleared only when the profile actually changed and the error
                // is not a license-expired one. For example, switching A to B clears it, but
                // reselecting A keeps it.
                if (CurrentSessionLogic?.Profile?.ExtractedId != previousProfileId && CurrentSessionLogic?.IsLicenseExpiredErrorMessage() != true)
                {
                    CurrentSessionLogic?.ClearLoginErrorMessage();
                }
                CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
                OnFinishProfileSwitch?.Invoke();

                OnSendCurrentState?.Invoke();
            }

            // Covers the case where the selected logic is one that was suspended earlier,
            // including the previous session chosen again.
            if (CurrentSessionLogic?.IsSuspended == true)
            {
                Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
                CurrentSessionLogic.Resume();
            }

            Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
        }

        private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
        {
            if(!sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic>? sessionLogics))
            {
                // A new logic is wrapped in a one-element list so the selection step has the same
                // input shape as for existing logics.
                sessionLogics = new(1) { await CreateSessionLogicAsync(profile) };
            }

            return sessionLogics;
        }

        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            // Adding the same profile twice is ignored, so the list holds at most one logic per
            // profile through this path.
            if (sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
            {
                return;
            }

            SessionLogics.Add(sessionLogic);
        }

        private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
        {
            // A duplicate creation request logs a warning and returns the existing logic without
            // calling the factory.
            if(sessionCollection.TryGetSessionLogic(profile, out var existingSessionLogic))
            {
                Log.Warn($"Session for {profile.ToLogString()} already exists ");
                return existingSessionLogic;
            }
            Log.Info($"Creating session for {profile.ToLogString()}.");
            var sessionLogic = await sessionLogicFactory.CreateAsync(profile);

            AddSessionLogic(sessionLogic);

            return sessionLogic;
        }

        private void RemoveSession(ISessionLogic session)
        {
            Log.Info($"Removing session {session.Profile.ToLogString()}.");
            // A session not in the list is neither disposed nor announced.
            if (!SessionLogics.Remove(session))
            {
                Log.Info("Could not find the session.");
                return;
            }

            if (session == CurrentSessionLogic)
            {
                CurrentSessionLogic = null;

                // Selection is queued rather than run now, so the next selection loop in
                // ProcessAsync performs the switch. The removed session's profile is passed to the
                // lookup.
                sessionCollection.QueueSessionSelection(sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }

            // Disposed only after it has left the list and stopped being current.
            session.Dispose();
            OnSendCurrentState?.Invoke();
        }

        public async Task SuspendAsync()
        {
            // Without a current session this awaits an already completed task.
            await (CurrentSessionLogic?.SuspendAsync(false) ?? Task.CompletedTask);
        }

        public void Resume()
        {
            CurrentSessionLogic?.Resume();
        }

        public void Logout(bool removeCredentials, ErrorMessage errorMessage)
        {
            CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
            // The event is raised even when there is no current session to log out.
            OnFinishProfileSwitch?.Invoke();
        }

        public void PortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
        {
            if (CurrentSessionLogic != null)
            {
                // Without a current session the configuration callback is never invoked.
                await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
            }
        }

        public void RemoveProfileConfigurationUserAction()
        {
            // Cancels only pending actions of the ProfileConfigurationUpdateAction type on the
            // current session.
            CurrentSessionLogic?.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
        }

        public void Dispose()
        {
            sessionCollection.ClearSessions();
        }
    }
}
