/*
 * Builds a GatewayLogic for one gateway of one site, using the entitlement tokens in the current
 * authorization data. CreateGatewayLogic finds the site token by name and the gateway within it,
 * then wires a ControlChannelFactory and two inactive retry timers into the new GatewayLogic. The
 * collaborators passed to the constructor are handed through unchanged. GetNumberOfGateways reads
 * the same token list.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory vpnCommunicationFactory;
    private readonly ITokenProvider tokenProvider;
    private readonly IDeviceClaimsTokenConsumer deviceTokenConsumer;
    private readonly ISiteStatusProvider siteStatusProvider;
    private readonly IRemedyConsumer remedyConsumer;
    private readonly LogPackageHandler logPackageHandler;

    public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory,
        ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, ISiteStatusProvider siteStatusProvider,
        IRemedyConsumer remedyConsumer, LogPackageHandler logPackageHandler)
    {
        this.vpnCommunicationFactory = vpnCommunicationFactory;
        this.tokenProvider = tokenProvider;
        this.siteStatusProvider = siteStatusProvider;
        this.deviceTokenConsumer = deviceTokenConsumer;
        this.remedyConsumer = remedyConsumer;
        this.logPackageHandler = logPackageHandler;
    }

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName,
        ClientAppSource clientAppSource)
    {
        // Null when there is no authorization data or no token whose site name equals siteId.
        EntitlementToken? activeSite = tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        GatewayInfo? gatewayInfo = activeSite?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);
        // Neither a logic object nor a log entry is produced when the site or the named gateway is
        // missing.
        if (gatewayInfo == null) return null;

        // The null-forgiving operator relies on gatewayInfo being non-null, which is possible only
        // when activeSite was found.
        ControlChannelFactory factory = new(
            activeSite!.SiteInfo.ApiVersion,
            siteId,
            gatewayName,
            debugName,
            vpnCommunicationFactory,
            remedyConsumer,
            siteStatusProvider,
            tokenProvider,
            clientAppSource,
            logPackageHandler
        );

        // Fresh timers are created per call, so each GatewayLogic keeps its own retry state; both
        // start inactive.
        RetryTimerIncreasing reconnectRetryTimer = new(
            1, // Initial timeout
            30, // Max timeout
            RetryTimer.Behavior.Inactive // Start
        );
        RetryTimerIncreasing unreachableSiteTimer = new(
            3, // Initial timeout
            10, // Max timeout
            RetryTimer.Behavior.Inactive // Start
        );

        Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

        return new GatewayLogic(
            siteId,
            gatewayName,
            debugName,
            factory,
            tokenProvider,
            deviceTokenConsumer,
            reconnectRetryTimer,
            unreachableSiteTimer
        );
    }

    public int GetNumberOfGateways(string siteId)
    {
        // Returns 0 when authorization data is missing or no token matches siteId, so callers need
        // no null check.
        return tokenProvider.AuthorizationData?.Tokens
            .Find(token => token.SiteInfo.Name == siteId)?.SiteInfo.Gateways.Count ?? 0;
    }
}
