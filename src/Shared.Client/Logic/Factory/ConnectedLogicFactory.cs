using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Builds the logics of a session that live while it is logged in.
    /// </summary>
    public class ConnectedLogicFactory
    {
        private readonly TokenProvider _tokenProvider;
        private readonly CertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly ActionCenter _actionCenter;
        private readonly AppConfiguration _appConfig;
        private readonly IVpnDriver _vpnDriver;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SessionDetailsHandler _sessionDetailsHandler;
        private readonly LogPackageHandler _logPackageHandler;

        public ConnectedLogicFactory(TokenProvider tokenProvider, CertificateProvider certificateProvider,
            ControllerApi controllerApi, DeviceClaimsHandler deviceClaimsHandler, ActionCenter actionCenter,
            AppConfiguration appConfig, IVpnDriver vpnDriver, ProviderHandlerFactory providerHandlerFactory,
            SessionDetailsHandler sessionDetailsHandler, LogPackageHandler logPackageHandler,
            OverrideSrcIpProvider overrideSrcIpProvider)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _deviceClaimsHandler = deviceClaimsHandler;
            _actionCenter = actionCenter;
            _appConfig = appConfig;
            _vpnDriver = vpnDriver;
            _providerHandlerFactory = providerHandlerFactory;
            _sessionDetailsHandler = sessionDetailsHandler;
            _logPackageHandler = logPackageHandler;
        }

        public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData)
        {
            return new SiteStatusProvider(_tokenProvider, _certificateProvider);
        }

        public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider)
        {
            return new DeviceNetworkLogic(_tokenProvider, siteStatusProvider, _appConfig.SystemInformationProvider);
        }

        public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
        {
            var vpnDriverLogic = new VpnDriverLogic(_vpnDriver,
                new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive), siteStatusProvider,
                _certificateProvider);
            vpnDriverLogic.OnVpnStatusUpdated += _sessionDetailsHandler.OnVpnStatusUpdated;
            return vpnDriverLogic;
        }

        public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData)
        {
            return new UserActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _controllerApi,
                _deviceClaimsHandler, _providerHandlerFactory, _appConfig.Fido2Handler, _tokenProvider,
                _appConfig.SettingsManager, loginData.ControllerUrl);
        }

        public SitesLogic CreateSitesLogic(ITokenProvider tokenProvider,
            UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        {
            // The control channels of the gateways travel through the VPN driver.
            var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverControlChannelFactory(_vpnDriver),
                tokenProvider, _deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, _logPackageHandler);
            return new SitesLogic(gatewayLogicFactory, _appConfig.SettingsManager.TimeoutSettings.LogoutTimeout);
        }

        public ClientAppLogic CreateClientAppLogic(ITokenProvider tokenProvider, SitesLogic sitesLogic,
            UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ClientAppLogic(_actionCenter, tokenProvider, sitesLogic, userActionLifeCycleLogic);
        }

        public ControllerLogic CreateControllerLogic(LoginData loginData,
            UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
        {
            return new ControllerLogic(loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi,
                userActionLifeCycleLogic, _tokenProvider, _certificateProvider, siteStatusProvider,
                _appConfig.SettingsManager.TimeoutSettings.DeviceClaimsUpdateFrequency);
        }
    }
}
