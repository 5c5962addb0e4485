/*
 * Builds a fresh SessionLogic for one profile, with its own token provider, certificate provider,
 * controller APIs, action center and session details. It holds the pieces LogicFactory shares
 * across sessions (configuration, status provider, Setup, update logic, log package handler,
 * source-IP override and one ProviderHandlerFactory) and combines them with the per-session
 * objects inside CreateAsync. Delegates supply the VPN driver and the device claims handler, so
 * each session makes its own call to each.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Factory
{
    public class SessionLogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly StatusProvider _statusProvider;
        private readonly Setup _setup;
        private readonly Func<IVpnDriver> _createVpnDriver;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly Func<DeviceClaimsHandler> _deviceClaimsHandlerFactory;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ClientType _clientType;
        private readonly LogPackageHandler _logPackageHandler;
        private readonly OverrideSrcIpProvider _overrideSrcIpProvider;

        public SessionLogicFactory(AppConfiguration appConfig, StatusProvider statusProvider, Setup setup,
            Func<IVpnDriver> createVpnDriver, ExternalAuthenticationHandler externalAuthenticationHandler,
            IVersionUpdateLogic versionUpdateLogic, Func<DeviceClaimsHandler> deviceClaimsHandlerFactory,
            ClientType clientType, LogPackageHandler logPackageHandler,
            OverrideSrcIpProvider overrideSrcIpProvider)
        {
            _appConfig = appConfig;
            _statusProvider = statusProvider;
            _setup = setup;
            _createVpnDriver = createVpnDriver;
            _versionUpdateLogic = versionUpdateLogic;
            _deviceClaimsHandlerFactory = deviceClaimsHandlerFactory;
            _clientType = clientType;
            _logPackageHandler = logPackageHandler;
            _overrideSrcIpProvider = overrideSrcIpProvider;
            // Built once from StatusProvider.AppSettings, so one ProviderHandlerFactory serves
            // every session's login handlers and connected logic; StatusProvider must already have
            // its AppSettings when this runs.
            _providerHandlerFactory = new ProviderHandlerFactory(_appConfig.SecureStorage, externalAuthenticationHandler,
                _statusProvider.AppSettings, _appConfig.SettingsManager);
        }

        /// <summary>
        /// These three are read through the app configuration on each access rather than cached at
        /// construction.
        /// </summary>
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;

        public async Task<SessionLogic> CreateAsync(Profile profile)
        {
            // Token and certificate providers are new per session, so one session's ControllerApi,
            // ControllerLoginApi and connected logic share a pair that no other session uses.
            var tokenProvider = new TokenProvider();
            var sessionDetailsHandler = new SessionDetailsHandler();
            // This ActionCenter is shared by the login handler factory, the login logic factory,
            // the connected logic factory and SessionLogic of this session.
            var actionCenter = new ActionCenter(_appConfig.ShortcutHandler);
            var certificateProvider = new CertificateProvider(SecureStorage, tokenProvider);
            // Invoked once per session; the resulting handler is reused by this session's
            // ControllerApi, connected logic and SessionLogic.
            var deviceClaimsHandler = _deviceClaimsHandlerFactory();
            var controllerApi = new ControllerApi(_appConfig.SecureStorage, _appConfig.SystemInformationProvider,
                certificateProvider, tokenProvider, _setup, deviceClaimsHandler, _overrideSrcIpProvider, connectionTimeout: TimeoutSettings.ConnectionTimeout);
            var controllerLoginApi = new ControllerLoginApi(controllerApi, certificateProvider, SecureStorage,
                tokenProvider, SettingsManager.ProtectionProfileMode);
            var loginHandlerFactory = new LoginHandlerFactory(_providerHandlerFactory, actionCenter,
                _statusProvider.AppSettings, SettingsManager, SecureStorage, controllerLoginApi, _appConfig.Fido2Handler);
            var loginLogicFactory = new LoginLogicFactory(loginHandlerFactory, controllerLoginApi, actionCenter);

            // _createVpnDriver() runs here once per CreateAsync call; with the Web and
            // text-communication routes in LogicFactory, that means a new VpnDriver per session.
            var connectedLogicFactory = new ConnectedLogicFactory(tokenProvider, certificateProvider, controllerApi,
                deviceClaimsHandler, actionCenter, _appConfig, _createVpnDriver(), _providerHandlerFactory,
                sessionDetailsHandler, _logPackageHandler, _overrideSrcIpProvider);

            // All per-session objects are handed to SessionLogic.CreateAsync, and its awaited
            // result is returned; this factory keeps no fields referring to them.
            return await SessionLogic.CreateAsync(actionCenter, profile, tokenProvider,
                deviceClaimsHandler, loginLogicFactory, connectedLogicFactory, _appConfig, _versionUpdateLogic,
                _statusProvider, sessionDetailsHandler, certificateProvider, _clientType, controllerApi,
                controllerLoginApi);
        }
    }
}
