/*
 * Keeps one VPN driver connected and in step with the site status provider, driven by periodic
 * Process calls that a reconnect retry timer gates. Driver and provider events only record state.
 * Site snapshots are queued in _updatedSites under a lock on the provider and applied on the next
 * pass. Connection changes flip _connected, and log level changes set a flag that the next pass
 * pushes to the driver. Status turns Working whenever there is work to do, and Idle only after a
 * successful pass with the driver in sync.
 */
using System;
using System.IO;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverLogic
{
    /// <summary>
    /// Last connection state reported by the driver's connection event; site status updates are
    /// dropped while it is false.
    /// </summary>
    private bool _connected;
    private string _ipV4;
    private string _ipV6;
    private readonly IVpnDriver _vpnDriver;
    private readonly RetryTimer _vpnDriverReconnectRetryTimer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly string _debugName;
    /// <summary>
    /// Set after a fresh Connect or a log level change; the next ProcessInternal pushes Log.Level
    /// to the driver and clears it.
    /// </summary>
    private bool _trySetLogLevel;
    /// <summary>
    /// Becomes true once prerequisites are seen fulfilled, so a later loss of prerequisites closes
    /// the driver once rather than on every pass.
    /// </summary>
    private bool _canUnDeploy;

    /// <summary>
    /// Newest site snapshot from the driver that has not been applied yet. It is guarded by locking
    /// _siteStatusProvider, overwritten by newer snapshots and cleared on disconnect.
    /// </summary>
    private Sites.Types.Sites _updatedSites;

    public VpnDriverLogic(
        IVpnDriver vpnDriver,
        RetryTimer reconnectRetryTimer,
        ISiteStatusProvider siteStatusProvider,
        ICertificateProvider certificateProvider)
    {
        Status = LogicStatus.Working;

        _debugName = vpnDriver.DriverName;
        _vpnDriver = vpnDriver;
        _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
        // Starts with Inactive behaviour, the same state Process returns it to after a successful
        // pass.
        _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
        _siteStatusProvider = siteStatusProvider;
        _certificateProvider = certificateProvider;

        _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
        _vpnDriver.OnError += HandleError;
        _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;

        _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged += HandleLogLevelChanged;
    }

    public LogicStatus Status { get; private set; }

    /// <summary>
    /// Handlers are removed before Close, so any event the driver raises while closing is not
    /// handled here.
    /// </summary>
    public void Dispose()
    {
        _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
        _vpnDriver.OnError -= HandleError;
        _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
        _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;

        _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
        Log.OnLogLevelChanged -= HandleLogLevelChanged;

        Log.Info(_debugName.CreateCallerLog("Closing connection."));
        _vpnDriver.Close();
    }

    public void Process(Time currentTime)
    {
        Status = LogicStatus.Working;

        // Reconnect attempts and config syncs run only once the retry timer has timed out.
        var timeout = _vpnDriverReconnectRetryTimer.HasTimedOut(currentTime);
        if (!timeout)
        {
            return;
        }

        try
        {
            // The timer is restarted in Normal behaviour before the attempt. An IO or RPC failure
            // caught below therefore leaves it in Normal, not Inactive.
            _vpnDriverReconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

            if (ProcessInternal())
            {
                // ProcessInternal returns true on both of its paths, so every pass that does not
                // throw sets the timer back to Inactive.
                _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                if (!_vpnDriver.OutOfSync)
                {
                    Status = LogicStatus.Idle;
                }
            }
        }
        catch (IOException e)
        {
            Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{e.Message}'."));
        }
        catch (RpcException e)
        {
            Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{e.RpcError}'."));
        }
        catch (FormatException e)
        {
            // Format and not-implemented errors leave Process as ApiVersionIncompatibleException,
            // while IO and RPC errors are only logged.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (NotImplementedException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    public void LogExtraInfo()
    {
        _vpnDriver.LogExtraInfo();
    }

    public delegate void VpnDriverSettingsChangedDelegate(bool connected, string ipV4, string ipV6);

    public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;

    public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

    public event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    /// <summary>
    /// One sync pass: connect if needed and allowed, push a pending log level, then close or
    /// synchronize config depending on prerequisites. After that it applies queued site updates and
    /// reports disconnected gateways.
    /// </summary>
    private bool ProcessInternal()
    {
        if (!_vpnDriver.Connected)
        {
            // With no connection and unmet prerequisites there is nothing to do; the pass ends
            // early and still counts as success.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                return true;
            }
            Log.Info(_debugName.CreateCallerLog("Connecting."));
            _vpnDriver.Connect();
            _trySetLogLevel = true;
        }

        if (_trySetLogLevel)
        {
            Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
            _vpnDriver.SetLogLevel(Log.Level);
            _trySetLogLevel = false;
        }

        // Checked again because the driver may already have been connected when the prerequisites
        // were lost.
        if (!_siteStatusProvider.ArePrerequisitesFulfilled())
        {
            if (_canUnDeploy)
            {
                Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                _vpnDriver.Close();
                _canUnDeploy = false;
            }
        }
        else
        {
            _canUnDeploy = true;

            // Config is synchronized on every pass where prerequisites are met, not only after a
            // change.
            if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
            {
                _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
            }
        }

        // Uses the same lock as the site status and connection handlers, so applying a snapshot
        // cannot interleave with a new snapshot arriving or with a disconnect clearing it.
        lock (_siteStatusProvider)
        {
            if (_updatedSites != null)
            {
                Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                _siteStatusProvider.Sites = _updatedSites;
                _updatedSites = null;
            }
        }

        // Example: if the provider holds two disconnected gateways, both go to the driver in a
        // single call; an empty list skips the call.
        var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
        if (disconnectedSites.Count > 0)
        {
            _vpnDriver.GatewayDisconnected(disconnectedSites);
        }

        return true;
    }

    /// <summary>
    /// A bad client certificate requests a VPN certificate renewal, unless a CA certificate update
    /// is already pending, which is left in place.
    /// </summary>
    private void HandleError(VpnErrorCode code, string message)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug($"Ignoring driver error because this session is suspended");
            return;
        }

        Log.Warn($"{_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}")}");
        if (code.IsBadClientCertificate())
        {
            if(_certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }
    }

    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug($"Ignoring idle timeout update because this session is suspended");
            return;
        }
        OnNetworkIdleStatus?.Invoke(secondsIdle);
    }

    private void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug($"Ignoring site update because this session is suspended");
            return;
        }

        // Statuses that arrive before the driver reports connected, or after it reports
        // disconnected, are discarded.
        if (!_connected)
        {
            Log.Debug($"Ignoring site update because driver disconnect is ongoing");
            return;
        }

        var statusesString = string.Join(";", sites.Statuses);
        Log.Debug(_debugName.CreateCallerLog("Statuses: '" + statusesString + "'"));

        lock (_siteStatusProvider)
        {
            // Only the newest snapshot is kept; an older one not yet applied is overwritten.
            if (_updatedSites != null)
            {
                Log.Debug("Got new sites updated. Ignoring queued.");
            }
            _updatedSites = sites;
        }

        _ipV4 = ip4;
        _ipV6 = ip6;
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug($"Ignoring site config update because this session is suspended");
            return;
        }
        Status = LogicStatus.Working;
    }

    private void VpnDriverOnConnectionChanged(bool connected)
    {
        if (_siteStatusProvider.Suspended)
        {
            Log.Debug("Ignoring driver connection update because this session is suspended");
            return;
        }

        // On disconnect a queued snapshot is discarded, so the next pass cannot reapply stale
        // statuses over the all-disconnected state.
        if (!connected)
        {
            // Disconnect all actual sites. Then we are left with always allowed
            lock (_siteStatusProvider)
            {
                _updatedSites = null;
                _siteStatusProvider.SetAllSitesDisconnected();
            }
        }

        _connected = connected;
        OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
    }

    /// <summary>
    /// Only sets a flag; the new level reaches the driver on the next Process pass that gets past
    /// the retry timer.
    /// </summary>
    private void HandleLogLevelChanged(LogLevel logLevel)
    {
        _trySetLogLevel = true;
    }
}
