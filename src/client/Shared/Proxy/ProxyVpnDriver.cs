using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// The VPN driver of the Lite client: the proxy device inside this process, whose gateway tunnels carry the control
/// channels. The device outlives the driver (one per session), so the driver only deploys onto it and logs out.
/// </summary>
public class ProxyVpnDriver : IVpnDriver
{
    private readonly ProxyVpnDevice _device;
    private readonly Dictionary<string, VpnErrorCode> _siteErrors = new();
    private SiteConfig? _deployedSiteConfig;
    private bool _connected;
    private int _deployments;

    public ProxyVpnDriver(ProxyVpnDevice device)
    {
        _device = device;
        _device.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
        _device.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
        _device.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
    }

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ErrorDelegate? OnError;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    /// <summary>The proxy device does not measure network idle time: never raised.</summary>
    public event NetworkIdleStatusDelegate OnNetworkIdleStatus
    {
        add { }
        remove { }
    }

    /// <summary>True while a deployment is being connected.</summary>
    public bool OutOfSync => _deployments > 0;

    public string DriverName => "VPN Proxy Driver";

    public bool Connected
    {
        get => _connected;
        private set
        {
            _connected = value;
            OnConnectionChanged?.Invoke(_connected);
        }
    }

    public void Connect()
    {
        _device.Connect();
        Connected = true;
    }

    /// <summary>
    /// Logs out of the device: its tunnels close and its sites go down.
    /// </summary>
    public void Close()
    {
        _deployedSiteConfig = null;
        _device.Logout();
        lock (_siteErrors)
        {
            _siteErrors.Clear();
        }

        if (Connected)
        {
            Connected = false;
        }
    }

    public void UnDeploy() => Close();

    /// <summary>
    /// Deploys a new site configuration on the device. The device returns once a site is connected, so that
    /// happens on a thread of its own.
    /// </summary>
    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        if (_deployedSiteConfig == siteConfig)
        {
            return;
        }

        _deployedSiteConfig = siteConfig;
        Log.Trace(DriverName.CreateCallerLog($"SiteConfig '{siteConfig}'."));
        if (siteConfig.Sites.Count == 0)
        {
            _device.Logout();
            return;
        }

        Interlocked.Increment(ref _deployments);
        new Thread(() =>
        {
            try
            {
                _device.Deploy(SiteConfigToDeploy.ToDeploymentJson(siteConfig), siteConfig.Certificate,
                    siteConfig.CaCertificate);
            }
            // A logout while the device waits for its first site leaves it without a deployment (NullReference).
            catch (Exception e) when (e is UriFormatException or FormatException or NullReferenceException)
            {
                Log.Warn(DriverName.CreateCallerLog($"Deploying failed. Reason '{e.Message}'."));
            }
            finally
            {
                Interlocked.Decrement(ref _deployments);
            }
        }) { IsBackground = true, Name = "Proxy deploy" }.Start();
    }

    public void SetLogLevel(LogLevel logLevel)
    {
        Log.Debug(DriverName.CreateCallerLog($"The proxy device logs at the level it was created with, not '{logLevel}'."));
    }

    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
    {
        Log.Info(DriverName.CreateCallerLog(
            $"Gateways {disconnectedSites.Select(gateway => gateway.GatewayId).ToArrayString()} disconnected: the proxy device picks its sites' gateways itself."));
    }

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) =>
        _device.SendToServer(contract);

    public void Dispose()
    {
        Close();
        _device.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
        _device.OnControlChannelMessageReceived -= NotifyOnControlChannelMessageReceived;
        _device.OnControlChannelErrorReceived -= NotifyOnControlChannelErrorReceived;
    }

    /// <summary>
    /// The device hands over its own statuses, which its threads keep changing: the logic gets a copy. A site that
    /// failed to connect is reported as a driver error once per error (a rejected client certificate renews it), and
    /// a site that is down ends its control channel, as the VPN driver does.
    /// </summary>
    private void NotifyOnSiteStatusChanged(Sites sites, string ip4, string ip6)
    {
        var statuses = sites.Statuses.ToDictionary(pair => pair.Key, pair => new SiteStatus
        {
            Status = pair.Value.Status, GatewayName = pair.Value.GatewayName, Host = pair.Value.Host,
            Ip = pair.Value.Ip, VpnErrorCode = pair.Value.VpnErrorCode, NatMode = pair.Value.NatMode
        });
        OnSiteStatusChanged?.Invoke(new Sites(statuses), ip4, ip6);

        foreach (var (site, status) in statuses)
        {
            bool newError;
            lock (_siteErrors)
            {
                newError = status.VpnErrorCode != VpnErrorCode.None &&
                           (!_siteErrors.TryGetValue(site, out var known) || known != status.VpnErrorCode);
                _siteErrors[site] = status.VpnErrorCode;
            }

            if (newError)
            {
                OnError?.Invoke(status.VpnErrorCode, $"Site '{site}' could not connect to its gateway.");
            }

            if (status.SiteState == SiteState.Disconnected)
            {
                OnControlChannelErrorReceived?.Invoke(site);
            }
        }
    }

    private void NotifyOnControlChannelMessageReceived(string siteId, object message) =>
        OnControlChannelMessageReceived?.Invoke(siteId, message);

    private void NotifyOnControlChannelErrorReceived(string siteId) =>
        OnControlChannelErrorReceived?.Invoke(siteId);
}
