using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using ConnectionStatus = Shared.Client.Logic.Components.Ui.ConnectionStatus;

namespace Shared.Client.Logic.Components.Session
{
    public class SessionLogic : IStateLogic, ISessionLogic
    {
        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        // Communication endpoints
        private readonly StatusProvider _statusProvider;
        private ControllerDefinedClientSettings _clientSettings;
        private string _helpUrl;

        // Logic units
        private VpnDriverLogic _vpnDriverLogic;
        private ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IDeviceNetworkLogic _deviceNetworkLogic;
        private ClientAppLogic _clientAppLogic;

        // Settings 
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly ClientType _clientType;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly ControllerApi _controllerApi;
        private readonly LoginData _loginData;

        // Error feedback
        private ErrorMessage _logoutErrorMessage;
        private bool _removeCredentialsOnLogout;
        private bool _disposing;

        // State
        private SessionLogicState _internalState;
        private SessionLogicState _queuedState;

        // => Interface implementation

        #region ISessionLogic

        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
        public IActionCenter ActionCenter { get; }
        public SessionDetailsHandler SessionDetailsHandler { get; }
        public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;
        public Profile Profile { get; }
        public DateTimeOffset UnavailableAt { get; set; }
        public Guid? RetryGuid { get; set; }

        // Client settings from controller
        public ControllerDefinedClientSettings ClientSettings
        {
            get => _clientSettings;
            private set
            {
                Log.Debug("New client settings from controller.");
                _clientSettings = value;
                _statusProvider.SendCurrentState();
            }
        }

        public string HelpUrl
        {
            get => _helpUrl;
            private set
            {
                _helpUrl = value;
                _statusProvider.SendCurrentState();
            }
        }

        private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
            new(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(), _loginData.ControllerUrl.Url.Host);

        public LogicStatus Status
        {
            get
            {
                if (_vpnDriverLogic?.Status == LogicStatus.Working) return LogicStatus.Working;

                return _sitesLogic?.Status != LogicStatus.Working
                    ? LogicStatus.Idle
                    : LogicStatus.Working;
            }
        }

        public static async Task<SessionLogic> CreateAsync(ActionCenter actionCenter, Profile profile,
            ITokenProvider tokenProvider,
            DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic,
            StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
            ICertificateProvider certificateProvider, ClientType clientType, ControllerApi controllerApi,
            ControllerLoginApi controllerLoginApi)
        {
            var instance = new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler,
                loginLogicFactory,
                connectedLogicFactory, appConfig, versionUpdateLogic, statusProvider, sessionDetailsHandler,
                certificateProvider, clientType, controllerApi, controllerLoginApi);
            await instance.UpdateInternalStateAsync(new LoggingInState(instance));

            return instance;
        }
        
        // Network Activity check for idle timeout
        private readonly object _networkActivityLock = new object();
        private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

        private SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
            DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig, IVersionUpdateLogic versionUpdateLogic,
            StatusProvider statusProvider, SessionDetailsHandler sessionDetailsHandler,
            ICertificateProvider certificateProvider, ClientType clientType, ControllerApi controllerApi,
            ControllerLoginApi controllerLoginApi)
        {
            ActionCenter = actionCenter;
            _internalState = new IdleState(this);

            Profile = profile;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _loginLogicFactory = loginLogicFactory;
            _connectedLogicFactory = connectedLogicFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _statusProvider = statusProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;
            SessionDetailsHandler = sessionDetailsHandler;
            _clientType = clientType;
            _controllerApi = controllerApi;
            _controllerLoginApi = controllerLoginApi;
            _loginData = new LoginData
            {
                ControllerUrl = profile.ControllerUrl,
                IdentityProvider = profile.IdentityProvider
            };

            ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed += _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;

            // Tokens
            tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokensAsync;
            tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdatedAsync;

            // Global properties
            SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

            _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;
        }

        public void Dispose()
        {
            Log.Debug("Begin dispose");

            _disposing = true;
            ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
            ActionCenter.OnMessageOfTheDayConfirmed -= _settingsManager.AddOrUpdateConfirmedMessageOfTheDay;
            _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
            _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokensAsync;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdatedAsync;
            SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;
            _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
            _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
            _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;
            _controllerLoginApi.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;
            _logoutErrorMessage = null; // Login error message is not accessible after disposing below
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _vpnDriverLogic?.Dispose();
            _deviceNetworkLogic?.Dispose();
            _clientAppLogic?.Dispose();
            _userActionLifeCycleLogic?.Dispose();
            _controllerLoginApi.Dispose();
            Log.Debug("Dispose finished");
        }

        public async Task SuspendAsync(bool byPolicy = false)
        {
            // Only suspend if we're connected
            if (ConnectionStatus.IsDisconnected()) return;

            // Turn off active SiteStatus check
            if (_siteStatusProvider != null) _siteStatusProvider.Suspended = true;

            SessionDetailsHandler.Suspend(byPolicy);

            var currentTime = Time.GetTimeInSecondsSinceStart();
            _sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);

            ProcessVpnDriver(currentTime);

            await _clientAppLogic.ProcessAsync();
        }

        public void ResetAllSitesDownTimeStamp() => _sitesLogic?.ResetAllSitesDownTimeStamp();

        public void Resume()
        {
            _internalState.ConnectionStatus = ConnectionStatus.Connecting;
            _controllerLogic?.ResetDeviceClaimUpdateTimer();
            SessionDetailsHandler.Resume();

            // SiteStatusProvider never created until we successfully login
            if (_siteStatusProvider == null) return;

            _siteStatusProvider.Suspended = false;
            _siteStatusProvider.UpdateSiteConfig();
        }

        public void PortalBannerShown() => SessionDetailsHandler.OnPortalBannerShown();

        public async Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
        {
            // Ensure this profile uses it's own settings instead of the defaults
            // Controlled from controller and shared among all profile that share the same controller url
            await AddConsumableAsync(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
        }

        public void AbortPendingUserActions(Type type) => _userActionLifeCycleLogic?.RemoveRequests(type);

        public ConnectedSitesStatus GetConnectedSites()
        {
            return _sitesLogic.GetConnectedSites();
        }

        #endregion

        #region Internal

        public async Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime)
        {
            if ((ConnectionStatus.IsDisconnected() && !IsSuspended) ||
                !(_tokenProvider.AuthenticationData?.InactivityTimeoutMinutes > 0))
            {
                return;
            }

            var inactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60; // minutes to seconds

            // Check if local machine inactivity has timed out
            if (userSecondsIdle > inactivityTimeout)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive " +
                         $"for {userSecondsIdle} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
                return;
            }

            if (!_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled) { return; }

            // Check how long ago last network activity was
            double networkSecondsIdle;
            lock (_networkActivityLock) 
            {
                networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
            }

            if (networkSecondsIdle > inactivityTimeout)
            {
                Log.Info(
                    $"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                    $"for {networkSecondsIdle:F0} seconds.");
                await IdleTimeoutLogoutAsync(currentTime);
            }
        }

        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            
            _removeCredentialsOnLogout = removeCredentials;
            _logoutErrorMessage = errorMessage;
            _queuedState = new DisconnectingState(this);
        }

        public async Task<bool?> IsControllerReachable(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (!_controllerLoginApi.IsControllerInitialized())
                    {
                        _controllerLoginApi.InitializeController(_loginData.ControllerUrl, null,
                            _loginData.IdentityProvider.Name, null,
                            out _,
                            out _,
                            out _);
                    }
                    // In some configurations it is allowed for fetching without a token from the selected identity provider.
                    // Handling this exception is not what it's originally meant for but will work.
                    else _controllerApi.FetchIdentityProviderByName(_loginData.IdentityProvider.Name); 
                }, cancellationToken);
            }
            catch (Exception)
            {
                // If we are in dynamic profiles environment, controlled from Empower and on local network.
                // We will try resolve what is more likely.

                var dnsResponsive = await _controllerLoginApi.IsDnsResponsive();

                // If entire network might have issue (i.e. VPN connection is up somewhere with access into local lan).
                if (!dnsResponsive)
                {
                    Log.Info("Looks like a local network problem, will not try other profiles yet.");
                    return null;
                }

                // Something in local network is wrong, prepareing for failover
                UnavailableAt = DateTimeOffset.UtcNow;
                // We will also have to cleanup controllerApi or it  will be misleading
                _controllerApi.CleanUp();
                return false;
            }

            return cancellationToken.IsCancellationRequested ? false : true;
        }

        #endregion

        #region Private

        private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
        {
            _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(profileSettings, ConfiguringCollectiveIdentifier, true).GetAwaiter().GetResult();
        }

        private bool HandleRefreshSelectedProfile()
        {
            if (!_statusProvider.IsSessionFallback() || !_statusProvider.SetupLogic.ShouldTryReconnectOnTokenRenewal())
            {
                return false;
            }

            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();

            return true;
        }

        private void UpdateAvailableSites()
        {
            var availableSites = _sitesLogic.GetSites();
            availableSites?.ForEach(site =>
            {
                var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
                site.Description = entitlementToken?.SiteInfo.Description;
                site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
            });
            SessionDetailsHandler.UpdateSites(availableSites);
        }

        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _tokenProvider.CleanUp();

            // HACK: On Win 7 only, the function RasEnumConnections in the native library Rasapi32.dll sometimes hangs 
            // in client in-app SAML login, which in turn incorrectly triggers the transition to Agent-only mode - #54288
            _platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials(_settingsManager.Profile);

            Log.Info("Removing OIDC refresh token.");
            _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
        }

        private void HandleDeviceClaimsNeedUpdate()
        {
            _controllerLogic?.ResetDeviceClaimUpdateTimer(); // Skip the wait beween contacting the controller
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }

        private void HandleNetworkSuspend() => SuspendAsync(byPolicy: true).GetAwaiter().GetResult();

        private void HandleNetworkResume() => Resume();

        private void HandleIpAddressChange()
        {
            _controllerLogic?.ResetRetryTimer();
            _controllerLogic?.ResetDeviceClaimUpdateTimer();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
            var updateConsumable = new UpdateClientConsumable(updateResult);

            AddConsumableAsync(updateConsumable).GetAwaiter().GetResult();
        }

        private async Task AddConsumableAsync(IConsumable updateConsumable)
        {
            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(updateConsumable);
            }
            else
            {
                await _userActionLifeCycleLogic.ConsumeAsync(updateConsumable);
            }
        }

        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                _userActionLifeCycleLogic
                    ?.ConsumeAsync(new UnsupportedShortcutConsumable(source)).GetAwaiter().GetResult();
            }
        }

        private void HandleSessionDetailsUpdated() => _statusProvider.SendCurrentState();

        private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites) =>
            _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            lock (_networkActivityLock) 
            {
                _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
            }
        }

        private async Task IdleTimeoutLogoutAsync(Time currentTime)
        {
            var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
            var keepCredentials = _statusProvider.AppSettings.KeepCredentials | rememberMe;
            Logout(removeCredentials: !keepCredentials,
                new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
            if (IsSuspended)
                await ProcessAsync(currentTime);
        }

        private async Task HandleEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
        {
            _deviceNetworkLogic?.ResetTimeout();

            switch (_clientType)
            {
                case ClientType.Web:
                case ClientType.Connector:
                case ClientType.Sso:
                {
                    if (authorizationData.ProfileSettings?.ControlledByAdmin == true)
                    {
                        Log.Info("Client type doesn't support profile configuration. Disregarding.");
                    }

                    break;
                }
                default:
                {
                    var applyDirectly = authorizationData.ProfileSettings is { Force: true } ||
                                        _clientType == ClientType.Headless;
                    await _statusProvider.NotifyOnProfileConfigurationsUpdatedAsync(authorizationData.ProfileSettings,
                        ConfiguringCollectiveIdentifier, applyDirectly);

                    break;
                }
            }

            ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
            HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;
            _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

            if (_clientSettings != null && !_settingsManager.IsService) {
                if (_clientSettings.KeepMeSignedIn == Toggle.Disabled) {
                    Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                    _secureStorage.RemoveCredentials(_settingsManager.Profile);
                }
                if (_clientSettings.SamlAutoSignIn != Toggle.Show) {
                    _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
                }
                if (_clientSettings.AutoStart != Toggle.Show) {
                    _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
                }
            }

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");

            if (String.IsNullOrEmpty(authorizationData.ClientUpdateUrl)) return;

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl,
                authorizationData.ForceClientUpdate);
        }

        public void HandleConnectionStatusChanged() => _statusProvider.SendCurrentState();

        private void HandleOnCollectiveFailoverTriggered()
        {
            if (!_statusProvider.IsProfileGroup)
            {
                return;
            }

            Log.Info("Collective failover triggered.");

            var firstUnavailableAt = _statusProvider.GetFirstUnavailableAtInGroup();

            var minutesSinceFirstUnavailableProfile = (DateTimeOffset.Now - firstUnavailableAt).TotalMinutes;

            const int minimumWaitMinutesBeforeProfileFailover = 1;
            if (minutesSinceFirstUnavailableProfile < minimumWaitMinutesBeforeProfileFailover)
            {
                Log.Warn("All profiles are unavailable. Waiting until next retry.");
                return;
            }

            var controllerDnsResponsive = _controllerLoginApi.IsDnsResponsive().GetAwaiter().GetResult();
            if (!controllerDnsResponsive)
            {
                Log.Info("Looks like a local network problem, skipping failover.");
                return;
            }

            UnavailableAt = DateTimeOffset.UtcNow;
            _statusProvider.ShouldAutoLogin = true;
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            await UpdateToQueuedStateAsync();

            try
            {
                await _internalState.ProcessAsync(currentTime);
            }
            catch (InvalidOperationException e)
            {
                Log.Warn($"InvalidOperationException in Session Process: {e.Message}");
                _controllerLogic?.Dispose();
                _loginLogic?.Dispose();
            }
        }

        public bool IsLicenseExpiredErrorMessage() => _statusProvider.GetPendingConsumerActions()
                                                           .FindFirstLoginAction()?.ErrorMessage?.Code == 402;

        public void ClearLoginErrorMessage()
        {
            var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
            if (loginAction is null) return;

            loginAction.RemoveErrorMessage();
        }

        // => Specialized methods for state transitions.

        internal async Task ProcessSubLogicAsync(Time currentTime)
        {
            // Client has detected Agent only mode, do not process anything until this error is fixed
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _deviceNetworkLogic.Process(currentTime);

            if (IsSuspended)
            {
                return;
            }

            await _userActionLifeCycleLogic.ProcessAsync();
            await _controllerLogic.ProcessAsync(currentTime);
            ProcessVpnDriver(currentTime);

            var hasChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
            _sitesLogic.SynchronizeSites(sites, hasChanged, currentTime);

            await _clientAppLogic.ProcessAsync();
            UpdateAvailableSites();
        }

        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                // The user can replace the TUN driver with a compatible version and try again
                Log.Error($"Incompatible TUN driver detected. Details: {e.Message}");
            }
            catch (VpnDriverMalfunctionException e)
            {
                Log.Error($"Error in TUN driver. Error: {e.Message}");

                // General errors require a client restart
                Logout(removeCredentials: false,
                    new ErrorMessage(e.Message));
            }
        }

        internal async Task ProcessLoggingInAsync(Time currentTime)
        {
            var loginFinished = await _loginLogic.ProcessAsync(_logoutErrorMessage,
                _removeCredentialsOnLogout, currentTime);
            _logoutErrorMessage = null;
            if (!loginFinished)
            {
                return; // try next process
            }
            
            Log.Debug("Login finished.");

            await UpdateInternalStateAsync(new LoggedInState(this,
                _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

            _deviceNetworkLogic?.Process(currentTime);
            ProcessVpnDriver(currentTime);
            await ProcessSubLogicAsync(currentTime);
        }

        internal async Task ProcessDisconnectingAsync()
        {
            Log.Info("Disconnecting.");

            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _platformTools.ClearCookies();
                _statusProvider.AppSettings.Setup.ClearRememberMe();
                (Profile.IdentityProvider as IdentityProviders.CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }

            Logout();
            _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

            ActionCenter.CleanUp();
            SessionDetailsHandler.CleanUp();

            _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
            await UpdateInternalStateAsync(new LoggingInState(this));

            // After logout, automatic login should no longer be allowed
            _statusProvider.ShouldAutoLogin = false;

            _statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();

            Log.Debug($"Disconnect complete, internal state '{_internalState}'");
        }

        public async Task PrepareStateAsync(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

            switch (internalState)
            {
                case LoggingInState:
                    _loginLogic = _loginLogicFactory.Create(_loginData, () => _statusProvider.ShouldAutoLogin,
                        _clientType == ClientType.Sso);
                    break;
                case LoggedInState:
                    _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);

                    _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                    _deviceNetworkLogic.Initialize();
                    _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume += HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                    _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                    _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                    lock (_networkActivityLock)  _lastNetworkActivity = DateTimeOffset.UtcNow;

                    _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                    await _userActionLifeCycleLogic.ConsumeAsync(_loginData.Consumables);

                    _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider,
                        _userActionLifeCycleLogic, _siteStatusProvider);
                    _sitesLogic.OnAllSitesUnavailable += HandleOnCollectiveFailoverTriggered;

                    _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider,
                        _sitesLogic, _userActionLifeCycleLogic);
                    _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                    _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData,
                        _userActionLifeCycleLogic, _siteStatusProvider);
                    _controllerLogic.OnLogout += Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered += HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile += HandleRefreshSelectedProfile;

                    _siteStatusProvider.UpdateSiteConfig();
                    break;
            }
        }

        public void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");

            switch (internalState)
            {
                case LoggingInState:
                    _loginLogic = null;
                    break;
                case LoggedInState:
                {
                    _controllerLogic.OnLogout -= Logout;
                    _controllerLogic.OnCollectiveFailoverTriggered -= HandleOnCollectiveFailoverTriggered;
                    _controllerLogic.OnRefreshSelectedProfile -= HandleRefreshSelectedProfile;
                    _controllerLogic.Dispose();
                    _controllerLogic = null;

                    _userActionLifeCycleLogic.Dispose();
                    _userActionLifeCycleLogic = null;
                    _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    break;
                }
                case DisconnectingState:
                    _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                    _deviceNetworkLogic.Dispose();
                    _deviceNetworkLogic = null;

                    _vpnDriverLogic.Dispose();
                    _vpnDriverLogic = null;

                    _siteStatusProvider.Dispose();
                    _siteStatusProvider = null;

                    _sitesLogic.OnAllSitesUnavailable -= HandleOnCollectiveFailoverTriggered;
                    _sitesLogic.Dispose();
                    _sitesLogic = null;

                    _clientAppLogic.Dispose();
                    _clientAppLogic = null;

                    break;
            }
        }

        public void LogExtraInfo(string systemTempDir)
        {
            var entitlementsJson = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
            File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementsJson);
            _vpnDriverLogic?.LogExtraInfo();
        }

        private async Task UpdateToQueuedStateAsync()
        {
            if (_queuedState == null) return;

            Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
            await UpdateInternalStateAsync(_queuedState);
            _queuedState = null;
        }

        // User generated events can change the state in the middle of a process loop
        private async Task UpdateInternalStateAsync(SessionLogicState newState)
        {
            if (!await _internalState.DoTransitionAsync(newState))
                return;

            Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
            _internalState = newState;
        }

        #endregion
    }
}
