/*
 * Builds the client's shared logic object graph once per configuration and hands out BusinessLogic
 * instances over it. The static helpers Proxy, Mobile and Web pick the client type, the VPN driver
 * source and the update logic, and all funnel into one private constructor. That constructor
 * creates a single Setup and SessionCollection shared by SetupLogic, StatusProvider and
 * SessionCollectionLogic. It wires StatusProvider into the external authentication handler, then
 * links StatusProvider back to the SessionCollectionLogic built after it. Each CreateBusinessLogic
 * call reuses these same setup, status and session objects.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory
{
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly SetupLogic _setupLogic;
        private readonly SessionCollectionLogic _sessionCollectionLogic;
        public readonly EmpowerLiveAppFactory EmpowerLiveAppFactory;

        public readonly StatusProvider StatusProvider;
        public readonly OverrideSrcIpProvider OverrideSrcIpProvider;

        public DeviceClaims.Os OsInformation => _appConfig.SystemInformationProvider.OsInformation;

        /// <summary>
        /// Lite client type with caller-supplied update logic; the VPN driver delegate is passed
        /// through unchanged and only invoked later, when SessionLogicFactory creates a session.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver,
            IVersionUpdateLogic versionUpdateLogic)
        {
            return new LogicFactory(appConfig, createVpnDriver, versionUpdateLogic, DeviceClaims.ClientType.Lite);
        }

        /// <summary>
        /// Full client type, with a NullVersionUpdateLogic passed in place of caller-supplied
        /// update logic.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver)
        {
            return new LogicFactory(appConfig, createVpnDriver, new NullVersionUpdateLogic(),
                DeviceClaims.ClientType.Full);
        }

        /// <summary>
        /// Web client type: a new VpnDriver is built from the text communication factory and
        /// platform tools each time the delegate runs. This type also sets the EmpowerLiveApp web
        /// flag and gets NullClientIdleLogic.
        /// </summary>
        public static LogicFactory Web(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory)
        {
            return new LogicFactory(appConfig,
                () => new VpnDriver(textCommunicationFactory, appConfig.PlatformTools), new NullVersionUpdateLogic(),
                DeviceClaims.ClientType.Web);
        }

        /// <summary>
        /// Public route for callers that supply a text communication factory, update logic and
        /// client type directly; it wraps the factory in the same VpnDriver delegate that Web uses.
        /// </summary>
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory textCommunicationFactory,
            IVersionUpdateLogic updateLogic, DeviceClaims.ClientType clientType) : this(appConfig,
            () => new VpnDriver(textCommunicationFactory, appConfig.PlatformTools), updateLogic, clientType)
        {
        }

        private LogicFactory(AppConfiguration appConfig, Func<IVpnDriver> createVpnDriver,
            IVersionUpdateLogic versionUpdateLogic, DeviceClaims.ClientType clientType)
        {
            _appConfig = appConfig;

            var settingsManager = _appConfig.SettingsManager;
            var secureStorage = _appConfig.SecureStorage;
            var systemInformationProvider = _appConfig.SystemInformationProvider;

            // One SessionCollection instance is shared by Setup, StatusProvider and
            // SessionCollectionLogic, so all three work on the same sessions.
            var sessionCollection = new SessionCollection();

            var setup = new Setup(settingsManager, secureStorage, sessionCollection);

            // Deferred, so each call asks the app configuration again: once here for the
            // profile-creation ControllerApi, and once per session in
            // SessionLogicFactory.CreateAsync.
            Func<DeviceClaimsHandler> createDeviceClaimsHandler =
                () => _appConfig.CreateDeviceClaimsHandler(setup, _appConfig, clientType);

            // A single OverrideSrcIpProvider is exposed publicly and shared by the
            // profile-creation ControllerApi and by every session's ControllerApi and connected
            // logic.
            OverrideSrcIpProvider = new OverrideSrcIpProvider();
            // This TokenProvider and the CertificateProvider below serve only profile creation
            // through SetupLogic; each session builds its own pair in SessionLogicFactory.
            var tokenProvider = new TokenProvider();

            var certificateProviderForProfileCreation = new CertificateProvider(secureStorage, tokenProvider);

            // The claims handler delegate is invoked right away, so a handler is requested during
            // construction; the connection timeout comes from the timeout settings.
            var controllerApiForProfileCreation = new ControllerApi(appConfig.SecureStorage,
                appConfig.SystemInformationProvider, certificateProviderForProfileCreation, tokenProvider, setup,
                createDeviceClaimsHandler(), OverrideSrcIpProvider, connectionTimeout: settingsManager.TimeoutSettings.ConnectionTimeout);

            var logPackageHandler = new LogPackageHandler(settingsManager, systemInformationProvider);

            // SetupLogic gets a delegate, so each invocation makes a new ControllerLoginApi, but
            // all of them share the ControllerApi, certificate provider and token provider built
            // above.
            _setupLogic = new SetupLogic(setup, settingsManager,
                () => new ControllerLoginApi(controllerApiForProfileCreation, certificateProviderForProfileCreation,
                    secureStorage, tokenProvider, appConfig.SettingsManager.ProtectionProfileMode));

            // AppSettings is filled from the settings manager's flags as read at this moment, plus
            // the client type chosen by the caller.
            StatusProvider = new StatusProvider(_setupLogic, logPackageHandler, settingsManager, secureStorage,
                systemInformationProvider,
                new AppSettings(setup)
                {
                    AutoStart = settingsManager.AutoStart,
                    AutoSaml = settingsManager.AutoSaml,
                    KeepCredentials = settingsManager.KeepCredentials,
                    PinCaching = settingsManager.PinCaching,
                    NoIntroMessage = settingsManager.NoIntroMessage,
                    ClientType = clientType
                }, sessionCollection);

            // StatusProvider must exist before this assignment and before SessionLogicFactory is
            // built, because the factory reads StatusProvider.AppSettings and also receives this
            // external authentication handler.
            appConfig.ExternalAuthenticationHandler.StatusProvider = StatusProvider;

            var sessionLogicFactory = new SessionLogicFactory(_appConfig, StatusProvider, setup,
                createVpnDriver, appConfig.ExternalAuthenticationHandler, versionUpdateLogic, createDeviceClaimsHandler,
                clientType, logPackageHandler, OverrideSrcIpProvider);

            // Full and Lite get a ClientIdleLogic over system information; Web and any other
            // client type get NullClientIdleLogic. The cast gives the switch arms the common
            // IClientIdleLogic type.
            var clientIdleLogic = clientType switch
            {
                DeviceClaims.ClientType.Full => new ClientIdleLogic(appConfig.SystemInformationProvider),
                DeviceClaims.ClientType.Lite => new ClientIdleLogic(appConfig.SystemInformationProvider),
                _ => (IClientIdleLogic)new NullClientIdleLogic()
            };
            _sessionCollectionLogic =
                new SessionCollectionLogic(sessionLogicFactory, sessionCollection, clientIdleLogic);

            // Set after construction because SessionCollectionLogic needs a SessionLogicFactory
            // that itself needs StatusProvider; this assignment closes that cycle.
            StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;
            // The web flag is true only for ClientType.Web.
            EmpowerLiveAppFactory = new EmpowerLiveAppFactory(StatusProvider, clientType == DeviceClaims.ClientType.Web);
        }

        /// <summary>
        /// Passes the shared setup, status and session logic plus the logic timeout from the
        /// timeout settings; waitForReady goes straight to BusinessLogic.Create.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true)
        {
            return BusinessLogic.Create(_setupLogic, StatusProvider, _sessionCollectionLogic,
                _appConfig.SettingsManager.TimeoutSettings.LogicTimeout, waitForReady);
        }
    }
}
