/*
 * Tracks one site's connection state and owns at most one gateway logic for it at a time, driven
 * by repeated Process calls that carry the latest site status. Each call first updates the
 * connection, traffic-mode and unreachability state from the status. It then disposes, keeps or
 * replaces the gateway logic according to the site state and gateway name, and finally lets the
 * current gateway logic run. Connection changes are mirrored into the shared ClientAppSource, and
 * Unreachable combines a time threshold with the set of gateways that have reported a disconnect.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Sites;

public class SiteLogic
{
    /// <summary>
    /// Seconds a site must stay disconnected before Unreachable can report true.
    /// </summary>
    private const int SiteUnreachableHysteresis = 30;
    private string _siteId;

    private IGatewayLogicFactory _gatewayLogicFactory;
    private TrafficMode _prevTrafficMode;
    private bool _isConnected;
    private DateTimeOffset? _disconnectedAt;
    /// <summary>
    /// Distinct gateway names seen in disconnect statuses since the site was last Up; Unreachable
    /// compares its size with the factory's gateway count.
    /// </summary>
    private readonly HashSet<string> _unreachableGateways;
    private IGatewayLogic _gatewayLogic;

    public readonly ClientAppSource ClientAppSource;

    public SiteLogic(
        string siteId,
        IGatewayLogicFactory gatewayLogicFactory)
    {
        _siteId = siteId;
        _gatewayLogicFactory = gatewayLogicFactory;
        ClientAppSource = new ClientAppSource(_siteId);
        SiteInfo = new SiteInfo(_siteId);
        _prevTrafficMode = TrafficMode.None;
        _unreachableGateways = [];
    }


    public SiteInfo SiteInfo { get; }

    public TrafficMode TrafficMode { get; private set; }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (_isConnected == value)
            {
                return;
            }

            _isConnected = value;
            ClientAppSource.IsOnline = _isConnected;
        }
    }

    public bool Unreachable
    {
        get
        {
            // Example: a site disconnected 45 s ago with both of its 2 gateways recorded gives
            // true; one disconnected 20 s ago, or with only 1 of 2 gateways recorded, gives false.
            var siteIsDown = _disconnectedAt is not null && (DateTimeOffset.UtcNow - _disconnectedAt.Value).TotalSeconds > SiteUnreachableHysteresis;
            return siteIsDown && _unreachableGateways.Count >= _gatewayLogicFactory.GetNumberOfGateways(SiteInfo.SiteId);
        }
    }

    /// <summary>
    /// SitesLogic skips processing an Up site only when this is false.
    /// </summary>
    public bool NeedsUpdate => !IsConnected || _gatewayLogic?.NeedsUpdate == true;

    public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
    {
        _gatewayLogic?.NotifySitesUnreachableUpdated(siteNames);
    }

    public void Dispose()
    {
        if (_gatewayLogic == null)
        {
            return;
        }

        Log.Debug(_siteId.CreateCallerLog("Disposing gatewayLogic"));
        ClientAppSource.Clear();
        _gatewayLogic.Dispose();
        _gatewayLogic = null;
    }

    public void Process(SiteStatus siteStatus, Time currentTime)
    {
        UpdateSiteStatus(siteStatus);
        switch (siteStatus.SiteState)
        {
            case SiteState.Disconnected:
                _gatewayLogic?.Dispose();
                _gatewayLogic = null;
                return;
            case SiteState.Pending:
            case SiteState.Up:
                // The same gateway name keeps the existing logic; a new name, or no logic yet,
                // replaces it.
                if (_gatewayLogic is not null && siteStatus.GatewayName == _gatewayLogic.GatewayName)
                {
                    break;
                }

                Log.Debug(_siteId.CreateCallerLog("Connecting to gateway"));
                ConnectGateway(siteStatus.GatewayName);
                break;
        }

        _gatewayLogic?.Process(currentTime);
    }

    private void UpdateSiteStatus(SiteStatus siteStatus)
    {
        // This reads the gateway logic before Process may replace it, so a freshly connected
        // gateway counts as connected only from a later call.
        IsConnected = siteStatus.SiteState == SiteState.Up && (_gatewayLogic?.IsConnected == true);

        TrafficMode = MapTrafficMode(siteStatus.NatMode);
        // None never overwrites the previous mode, so a sequence of Direct, None, Direct logs only
        // once.
        if (TrafficMode is not TrafficMode.None && TrafficMode != _prevTrafficMode)
        {
            _prevTrafficMode = TrafficMode;
            Log.Info(_siteId.CreateCallerLog($"Using traffic mode {TrafficMode}"));
        }

        switch (siteStatus.SiteState)
        {
            case SiteState.Disconnected:
                // A disconnect without a VPN error code or a gateway name starts no unreachability
                // timer.
                if (siteStatus.VpnErrorCode == VpnExitCode.NullOrEmpty || string.IsNullOrEmpty(siteStatus.GatewayName))
                {
                    return;
                }

                // ??= keeps the first disconnect time, so later disconnect statuses do not restart
                // the 30 s window.
                _disconnectedAt ??= DateTimeOffset.UtcNow;
                _unreachableGateways.Add(siteStatus.GatewayName);
                break;
            case SiteState.Up:
                _disconnectedAt = null;
                _unreachableGateways.Clear();
                break;
        }
    }

    private static TrafficMode MapTrafficMode(string natMode)
    {
        if (string.IsNullOrEmpty(natMode))
        {
            return TrafficMode.None;
        }

        // Matching ignores case, so "Relay" maps to Relay; unknown values map to None.
        return natMode.ToLowerInvariant() switch
        {
            "direct" => TrafficMode.Direct,
            "direct-via-natt" => TrafficMode.DirectNatTraversal,
            "relay" => TrafficMode.Relay ,
            _ => TrafficMode.None
        };
    }

    private void ConnectGateway(string gatewayId)
    {
        // The previous gateway logic is disposed before the new one is created.
        _gatewayLogic?.Dispose();
        SiteInfo.GatewayName = gatewayId;
        _gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(SiteInfo.SiteId, gatewayId, _siteId, ClientAppSource);
    }
}
