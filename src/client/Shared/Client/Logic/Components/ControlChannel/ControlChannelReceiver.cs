/*
 * Handles control-channel events for one site, each one logged under the debug name. A gateway
 * config relay rewrites the gateway list inside the site's entitlement token and then notifies the
 * token provider. Display-message, OTP, reason and password remedies go to the remedy consumer
 * with one shared properties object. Token revocation, renewal and session removal update the
 * token id and time left. App updates replace the site's client apps. Send-logs requests save a
 * log package on a background task.
 */
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelReceiver : IControlChannelRemedyEvents
{
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ITokenProvider _tokenProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly LogPackageHandler _logPackageHandler;
    /// <summary>
    /// Created once in the constructor and passed to every ConsumeAsync call, so all remedy actions
    /// this receiver handles share the same instance.
    /// </summary>
    private readonly ConsumableProperties _remedyProps;

    public ControlChannelReceiver(string siteId, string debugName, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _siteId = siteId;
        _debugName = debugName;
        _remedyConsumer = remedyConsumer;
        _tokenProvider = tokenProvider;
        _clientAppSource = clientAppSource;
        _logPackageHandler = logPackageHandler;

        _remedyProps = new ConsumableProperties();
    }

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Log.Info($"Gateway config relay is received by '{_debugName}'. {gatewayConfigRelay}");

        var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
        // A missing entitlement leaves the gateway list unchanged and skips the GatewaysUpdated
        // notification.
        if (entitlement == null)
        {
            Log.Warn(_debugName.CreateCallerLog($@"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }

        var gateways = entitlement.SiteInfo.Gateways;
        if (!gateways.Any())
        {
            Log.Warn(_debugName.CreateCallerLog($@"No gateways found for site with id '{_siteId}'. Cannot process gateway config relay."));
            return;
        }

        // The relay carries no protocol, so the first existing gateway's protocol is copied to
        // every new entry, which is why an empty list returns early. For example, two gateways on
        // protocol P plus a relay of three gateways give three entries, all on P.
        var vpnProtocol = gateways.First().VpnProtocol;

        var gatewayUpdates = gatewayConfigRelay.Gateways;
        // The list held by the token's SiteInfo is changed in place rather than replaced. An empty
        // relay leaves it empty, so the next relay stops at the no-gateways check.
        gateways.Clear();
        gateways.AddRange(gatewayUpdates.Select(gateway => new GatewayInfo
        {
            Host = gateway.Hostname,
            Name = gateway.Name,
            VpnProtocol = vpnProtocol,
            Weight = gateway.Weight
        }));

        _tokenProvider.GatewaysUpdated();
    }

    public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
    {
        Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");

        await _remedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
    }

    public async Task HandleOtpAsync(RemedyOtp otp)
    {
        Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");

        await _remedyConsumer.ConsumeAsync(otp, _remedyProps);
    }

    public async Task HandleReasonAsync(RemedyReason reason)
    {
        Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");

        await _remedyConsumer.ConsumeAsync(reason, _remedyProps);
    }

    public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");

        await _remedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugName}'. Will update the token.");
        // Revocation and renewal both go through UpdateTokenId, using the token id and time left
        // from the message.
        _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugName}'. Will update the token.");
        _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved reason)
    {
        // The message carries no token id, so the current claims token's id is used.
        var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
        Log.Info($"Session removed for [{tokenId}] is received by '{_debugName}'. Will update the token if not logging out.");

        // A time left of zero is passed for the current token id.
        _tokenProvider.UpdateTokenId(tokenId, 0);
    }

    public void HandleAppUpdate(AppsContract appsContract)
    {
        var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
        if (entitlement == null)
        {
            Log.Warn(_debugName.CreateCallerLog($@"Could not find entitlement for site with id '{_siteId}'"));
            return;
        }

        var siteInfo = entitlement.SiteInfo;

        // The whole app list is replaced by apps parsed under the site's name. Without an
        // entitlement, the previous list stays.
        _clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, appsContract);
    }

    public void HandleSendLogs(string id, string hostname)
    {
        Log.Info($"Sends logs received by '{_debugName}'.");

        // The task is not awaited, so this returns before the logs are saved. The result is
        // published by assigning the name, id, hostname and saved file path to SendLogs.
        Task.Run(() =>
        {
            var filePath = _logPackageHandler.SaveLogs();

            _tokenProvider.SendLogs = (_debugName, id, hostname, filePath);
        });
    }
}
