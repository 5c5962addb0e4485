/*
 * Forces the gateway logic to reconnect when the site status provider reports a VPN daemon
 * disconnect for this provider's own site. The constructor subscribes to that event and Dispose
 * unsubscribes. Disconnects reported for other site ids are ignored.
 */
using System;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelStatusProvider : IDisposable
{
    private readonly IGatewayLogic _gatewayLogic;
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControlChannelStatusProvider(string siteId, string debugName, IGatewayLogic gatewayLogic, ISiteStatusProvider siteStatusProvider)
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _siteStatusProvider = siteStatusProvider;
        _siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
    }

    public void Dispose()
    {
        _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
    }

    private void HandleSiteDisconnected(string siteId)
    {
        // The event is raised for every site, so ids are compared to act only on this one.
        if (_siteId != siteId)
        {
            return;
        }

        Log.Info(_debugName.CreateCallerLog(@"Site connection lost"));
        _gatewayLogic.ForceReconnect();
    }
}
