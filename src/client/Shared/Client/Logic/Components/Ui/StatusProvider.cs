/*
 * Bridges the UI and the client's session machinery. It forwards UI commands such as logout,
 * suspend, profile switch, setting changes and ready to the setup and session-collection logic. It
 * also turns events from those components into its own events, and most of them are followed by a
 * current-state event. It follows whichever session the session collection currently holds and
 * rewires action-center and web-status handlers when that session changes. While no session exists
 * it falls back to default shortcut, settings and session-detail objects. Setting changes are
 * written to the settings manager except in service mode, and a web-profile reload that arrives
 * while not idle is held until the next logout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Utility.Json;
using AppShortcutStore = Shared.Client.Logic.Components.ClientApps.Types.AppShortcutStore;
namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Holds no session of its own: each session-dependent member reads
    /// _sessionCollection.CurrentSessionLogic at call time, so its results change as soon as the
    /// collection switches session.
    /// </summary>
    public class StatusProvider : IActionCenterConsumer
    {
        private readonly SetupLogic _setupLogic;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public readonly AppSettings AppSettings;
        /// <summary>
        /// Set when a web-profile reload arrives while the connection is not idle; Logout clears it
        /// and runs the held reload.
        /// </summary>
        private bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;
        /// <summary>
        /// The constructor does not set this. It must be assigned through SessionCollectionLogic
        /// before IsSessionFallback, Logout, SuspendAsync, Resume, profile selection or
        /// profile-configuration handling are used, or those calls throw NullReferenceException.
        /// </summary>
        private SessionCollectionLogic _sessionCollectionLogic;
        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event LogoutDelegate OnLogout;
        public event Action OnWebStatusUpdated;
        public SetupLogic SetupLogic => _setupLogic;

        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            // Assigning also hooks the new instance's events: its state updates are relayed, a
            // finished profile switch is recorded, and a selected profile id is persisted to the
            // settings manager.
            set
            {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                _sessionCollectionLogic.OnProfileSelected +=
                    (profileId) => _settingsManager.Profile = profileId;
            }
        }

        public bool IsSessionFallback() => _sessionCollectionLogic.IsFallbackSession();

        public DateTimeOffset GetFirstUnavailableAtInGroup() => _sessionCollectionLogic.GetFirstUnavailableAtInGroup();

        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

        /// <summary>
        /// Fallbacks returned by AppShortcutStore, ClientSettings and SessionDetailsHandler while
        /// no session or action center exists, so callers always get a non-null object from those
        /// properties.
        /// </summary>
        private readonly AppShortcutStore _defaultShortcutStore = new();
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new();
        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new();
        
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

        public string HelpUrl => CurrentSessionLogic?.HelpUrl;

        public bool ShouldAutoLogin { get; set; }

        /// <summary>
        /// Reads the current session's profile directly with no null check, so it needs a current
        /// session.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;

        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

        /// <summary>
        /// Without a session this is the enum's default value. GetView never reaches its switch in
        /// that case because it returns Setup first.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? default;

        public bool Suspended => (CurrentSessionLogic?.IsSuspended ?? false);

        /// <summary>
        /// The view the UI shows: setup while no session exists, else the one matching the connection status
        /// (login while idle).
        /// </summary>
        public ModelViewType GetView()
        {
            // Setup wins whenever setup is not created, even if a session exists.
            if (CurrentSessionLogic == null || !AppSettings.Setup.Created)
                return ModelViewType.Setup;

            return ConnectionStatus switch
            {
                ConnectionStatus.Connecting => ModelViewType.Connecting,
                ConnectionStatus.Connected => ModelViewType.Connected,
                ConnectionStatus.PartiallyConnected => ModelViewType.PartiallyConnected,
                ConnectionStatus.NoneConnected => ModelViewType.NoneConnected,
                ConnectionStatus.Disconnecting => ModelViewType.Disconnecting,
                _ => ModelViewType.Login
            };
        }

        /// <summary>
        /// CA fingerprint of the current session's profile, or null when there is no session.
        /// </summary>
        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }

        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, AppSettings appSettings, SessionCollection sessionCollection)
        {
            _setupLogic = setupLogic;
            // Any setup update is relayed to the UI as a fresh current-state event.
            _setupLogic.OnSetupUpdated +=SendCurrentState;

            _logPackageHandler = logPackageHandler;
            // The log package handler calls back into HandleSaveLogs to add session details and to
            // obtain the shortcut store for the package.
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;

            _settingsManager = settingsManager;

            _secureStorage = secureStorage;
            // A secure-storage reload goes to ReloadWebProfiles, which may hold the reload until
            // logout.
            _secureStorage.OnReload += ReloadWebProfiles;

            _systemInformationProvider = systemInformationProvider;

            AppSettings = appSettings;

            _sessionCollection = sessionCollection;
            // Session changes rewire event handlers in HandleSessionChanging, and a starting
            // profile switch is stamped into AppSettings.
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        public List<IAction> GetPendingConsumerActions()
        {
            // Returns a new empty list when no session has an action center, so callers need no
            // null check.
            return ActionCenter == null ? new List<IAction>() : ActionCenter.GetPendingConsumerActions();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            return ActionCenter?.GetUserActionFromId(id);
        }

        private void HandleOnStartProfileSwitch()
        {
            // Records the switch start with a local-time timestamp and pushes state so the UI can
            // show the switch in progress.
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
            {
                SwitchingStatus = ProfileSwitching.Switching,
                Timestamp = new DateTimeOffset(DateTime.Now)
            };
            
            SendCurrentState();
        }

        private void HandleOnFinishProfileSwitch()
        {
            // Only a switch currently marked Switching becomes Done. A finish with no recorded
            // start, or one already Done, leaves LastProfileSwitch untouched, and no state event
            // is raised here.
            if (AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Switching)
            {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
                {
                    SwitchingStatus = ProfileSwitching.Done,
                    Timestamp = new DateTimeOffset(DateTime.Now)
                };
            }
        }
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            // Detaches from the action center of whatever session the collection holds when this
            // runs, and only then attaches to the incoming session. If both are the same session,
            // this keeps each handler attached once.
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }
            
            // A null session means none is in use: handlers stay detached and no web-status event
            // is raised.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }
            
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised at once so listeners refresh web status for the new session without waiting
            // for its first update.
            OnWebStatusUpdated?.Invoke();
            
            Log.Debug("Session has been updated");
            
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");
            _sessionCollectionLogic.Logout(clearCredentials, null);
            // A web-profile reload held back by ReloadWebProfiles runs here, after logout. The
            // flag is cleared first so the reload runs once.
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                _setupLogic.ReloadProfilesForWebAsync();
            }
        }

        public async Task SuspendAsync()
        {
            Log.Debug("Suspending");
            // The suspend is awaited before listeners are told; Resume below is synchronous.
            await SessionCollectionLogic.SuspendAsync();
            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");
            SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            OnShutdown?.Invoke();
        }

        public void SwitchProfile(string id)
        {
            Log.Debug("Switch profile " + id);
            // Hands the id to setup logic. This method does not update LastProfileSwitch itself.
            _setupLogic.SetProfileAsync(id);
        }

        public void AbortProfileSelection() => _sessionCollectionLogic.AbortProfileSelection();

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");

            // The reload is immediate only while idle. In any other status, for example Connected,
            // the request is remembered and the next Logout performs it.
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                _setupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }

        public void ClearProfiles()
        {
            // Each profile in the session collection is passed to setup logic for removal.
            foreach (var profile in _sessionCollection.Profiles)
            {
                _setupLogic.RemoveProfileAsync(profile);
            }
        }

        public void WipeData()
        {
            Log.Debug("Wiping data");
            // Both secure storage and the settings manager are wiped, while AppSettings in memory
            // is not touched here.
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        public void Ready(ReadyParams readyParams)
        {
            // Serializing the parameters costs work, so it happens only when debug logging is on.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            }
            Log.Trace("Received ready");
            
            // A non-empty blob restores secure storage, and then AutoSaml and NoIntroMessage are
            // copied from the settings manager into AppSettings. With NoIntroMessage set, the
            // portal banner is marked as already shown.
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                {
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            // ShouldAutoLogin is assigned only after the ready and state events fire, so their
            // handlers still see the previous value.
            OnReady?.Invoke();
            SendCurrentState();
            ShouldAutoLogin = readyParams.AutoLogin;
        }

        public void SetAutoStart(bool autoStart)
        {
            // Each setter of this kind changes AppSettings first and then calls UpdateSettings,
            // which persists the value and pushes state unless running as a service.
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetKeepCredentials(bool value)
        {
            AppSettings.KeepCredentials = value;
            UpdateSettings(AppSettings);
        }
        
        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }
        
        public void SetLocale(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            // Unlike the other setters, the locale goes only to the localization helper; it is
            // neither stored in AppSettings nor sent as state.
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");

            // version is only logged, deviceId is logged and passed on, and host is kept in
            // AppSettings rather than in the information provider.
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);

            AppSettings.BrowserHost = host;
        }

        public string SaveLogs() => _logPackageHandler.SaveLogs();

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }
        
        public void SendStoredSettings(string secureStorageBlob)
        {
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            
            // In service mode the settings manager is not written and no state is sent. The
            // AppSettings change made by the caller still stands in memory.
            if (_settingsManager.IsService)
            {
                return;
            }
            
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.KeepCredentials = settings.KeepCredentials;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;

            // Turning pin caching off also drops the pin already cached for the selected profile,
            // but only when that profile uses a certificate identity provider.
            if (!settings.PinCaching)
            {
                if (_sessionCollection.SelectedProfile?.IdentityProvider is CertificateProvider certificateProvider)
                {
                    certificateProvider.SecureCertificate.RemoveCertificatePin();
                }
            }
            
            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");

            // Listeners hear the suspend or resume first and then receive the full state.
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract? profileSettings, ConfiguringCollectiveIdentifier? configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");
            
            // A null settings contract or a missing collective identifier ends the call before
            // ShouldAutoLogin or any user action is changed.
            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }
            
            // Only sets ShouldAutoLogin; a call with applyProfilesDirectly false leaves an earlier
            // true value in place.
            if (applyProfilesDirectly)
            {
                ShouldAutoLogin = true;
            }

            // Setup logic reports whether the configuration waits for the user. If so, a user
            // action is added whose callback applies the stored configurations from disk;
            // otherwise any such pending action is removed.
            var needsUserAction = _setupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly);
            if (needsUserAction)
            {
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => _setupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                SessionCollectionLogic.RemoveProfileConfigurationUserAction();
            }

            SendCurrentState();
        }
        
        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace($"[{nameof(NotifyOnPendingConsumerActionsUpdated)}]");

            OnPendingConsumerActionsUpdated?.Invoke();
            SendCurrentState();
        }

        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace($"[{nameof(NotifyOnSendSamlLink)}]");
                
            if (instance is null)
            {
                // With no instance, only the first subscriber receives the link, called through
                // DynamicInvoke with a null instance. With an instance, every subscriber gets it.
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, null);
            }
            else
            {
                OnSendSamlLink?.Invoke(url, instance);
            }
        }

        private void NotifyOnWebStatusUpdated() => OnWebStatusUpdated?.Invoke();

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace($"[{nameof(NotifyOnSendWeblink)}]");

            OnSendWeblink?.Invoke(url);
        }
        
        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            // Adds session details to the log package directory when a session exists. It then
            // returns the current shortcut store, or the default one.
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }
    }
}
