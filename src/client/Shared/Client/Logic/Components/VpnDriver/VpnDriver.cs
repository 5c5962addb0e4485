using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Extensions;
using Shared.Vpn;
using Shared.Communication.Rpc;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Bridges VpnDriverCommunication events to the client and exposes only the control-channel
    /// surface to VpnDriverControlChannel. It tracks the last config deployed, so an identical
    /// config is not sent twice.
    /// </summary>
    public class VpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
    {
        private readonly string _debugName;
        private readonly VpnDriverCommunication _communication;
        private readonly IPlatformTools _platformTools;

        private SiteConfig _synchronizedSiteConfig;
        private bool _connected;

        /// <summary>True if the driver is in the process of synchronizing with a new config.</summary>
        public bool OutOfSync { get; private set; }

        #region Interface implementation

        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate OnConnectionChanged;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        /// <summary>
        /// The setter raises OnConnectionChanged on every assignment, even when the value is
        /// unchanged. VpnDriverControlChannel cancels its reads whenever false is raised.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(_connected);
            }
        }

        public string DriverName => "VPN Driver";

        #endregion

        public VpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            var communication = new VpnDriverCommunication(communicationFactory);

            _debugName = DriverName;
            _communication = communication;
            _platformTools = platformTools;

            _communication.OnError += NotifyOnCommunicationError();
            _communication.OnStatusChanged += OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived += NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived += NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived += OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived += NotifyOnNetworkIdleStatusReceived;
        }

        public void Dispose()
        {
            Close();
            _communication.OnError -= NotifyOnCommunicationError();
            _communication.OnStatusChanged -= OnCommunicationStatusChanged;
            _communication.OnSiteStatusChanged -= NotifyOnSiteStatusChanged;
            _communication.OnSendToMessageReceived -= NotifyOnControlChannelMessageReceived;
            _communication.OnSendToErrorReceived -= NotifyOnControlChannelErrorReceived;
            _communication.OnPauseOrResumeReceived -= OnPauseOrResumeReceived;
            _communication.OnNetworkIdleStatusReceived -= NotifyOnNetworkIdleStatusReceived;
        }

        /// <summary>
        ///  Disconnect VPN driver.
        /// </summary>
        public void Close()
        {
            // Only a connected driver is closed. Calling this twice, or before Connect, does
            // nothing.
            if (Connected)
            {
                _communication.Close();
                Connected = false;
            }
        }

        /// <summary>
        ///  UnDeploy current VPN Site.
        /// </summary>
        public void UnDeploy()
        {
            // The undeploy notification is sent only when a config was synchronized. The driver is
            // marked disconnected either way.
            if (_synchronizedSiteConfig != null)
            {
                _communication.UnDeploy();
            }

            _synchronizedSiteConfig = null;
            Connected = false;
        }

        /// <summary>
        ///  Connect to VPN driver.
        /// </summary>
        public void Connect()
        {
            _communication.Connect();
            Connected = true;
        }

        /// <summary>
        /// Set LogLevel driver should report in/on
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            _communication.SetLogLevel(logLevel);
        }

        public void LogExtraInfo()
        {
            _communication.LogExtraInfo();
        }

        /// <summary>
        ///  Configure new or changed VPN Sites.
        /// </summary>
        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // Uses the == operator, so repeating a call with the same config returns early without
            // contacting the driver.
            if (_synchronizedSiteConfig == siteConfig)
            {
                return;
            }

            // This is set before the RPC so repeated calls during the deploy are skipped. Each
            // failure path below clears it so the next call retries.
            _synchronizedSiteConfig = siteConfig;
            Log.Trace(_debugName.CreateCallerLog($"SiteConfig '{siteConfig}'."));

            OutOfSync = true;

            try
            {
                // Deploy reads Sites[0], so an empty list must go to UnDeploy instead.
                if (siteConfig.Sites.Count > 0)
                {
                    _communication.Deploy(siteConfig);
                }
                else
                {
                    _communication.UnDeploy();
                }
            }
            catch (RpcException)
            {
                _synchronizedSiteConfig = null;
                throw; // RpcExceptions are expected when redeploying and should be handled by the ClientService implementation.
            }
            catch (OperationCanceledException canceledException)
            {
                Log.Warn(_debugName.CreateCallerLog($"Synchronizing VPN failed. Reason '{canceledException.Message}'."));
                _synchronizedSiteConfig = null;
            }

            OutOfSync = false;
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            // Each gateway is handled separately, so a cancelled one does not stop the rest. An
            // IOException from the notification is not caught and ends the loop.
            foreach (var disconnectedGateway in disconnectedSites)
            {
                try
                {
                    _communication.Disconnect(disconnectedGateway);
                }
                catch (OperationCanceledException canceledException)
                {
                    Log.Warn(_debugName.CreateCallerLog($"Disconnecting VPN failed. Reason '{canceledException.Message}'."));
                    // That's all the handling done here.
                    // The reason is that if the OperationCancelledException indicates a communication issue resulting in an cancelled OperationCancelationToken in the
                    // VpnDriverCommunication, the reconnect communication worker of the ClientService will notice this and restart the vpnd process, consequently
                    // re-instantiating the VpnDriver instance and its underlying VpnDriverCommunication instance.
                }
            }
        }

        private ErrorDelegate NotifyOnCommunicationError()
        {
            return (code, message) =>
            {
                OnError?.Invoke(code, message);
            };
        }

        private void OnCommunicationStatusChanged(VpnDriverCommunicationStatus status)
        {
            // Any status change from the communication ends a pause.
            _platformTools.Pause = false;

            switch (status)
            {
                case VpnDriverCommunicationStatus.Disconnected:
                    // Clearing the config makes the next SynchronizeSiteConfig redeploy after a
                    // reconnect, even when the config is unchanged.
                    _synchronizedSiteConfig = null;
                    Connected = false;
                    break;
                case VpnDriverCommunicationStatus.Connected:
                    Connected = true;
                    break;
            }
        }

        private void OnPauseOrResumeReceived(bool pause)
        {
            _platformTools.Pause = pause;
            
            // Reset synchronized config in order to make sure the VPN driver is re-deployed once it exits the "Pause" state.
            // This is necessary because suspending the VPN driver is likely accompanying a full VPN redeploy when resuming it,
            // meaning that the "old" VPN driver will need to be disposed (in order to potentially clean up things like services, firewall configuration, ...)
            // and the "new" VPN driver will be configured anew from scratch.
            if (!pause)
            {
                _synchronizedSiteConfig = null;
            }
        }

        private void NotifyOnNetworkIdleStatusReceived(uint secondsIdle)
        {
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        private void NotifyOnSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            Log.Debug(sites.Statuses?.ToArrayString());
            
            // Subscribers are notified even when Statuses is null. Only the per-site error fan-out
            // below needs the dictionary.
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
            
            if (sites.Statuses == null)
            {
                return;
            }

            // Each site reported as Disconnected is raised as a control-channel error, which
            // cancels reads on that site's VpnDriverControlChannel.
            foreach (var sitesStatus in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
            {
                OnControlChannelErrorReceived?.Invoke(sitesStatus.Key);
            }
        }

        private void NotifyOnControlChannelMessageReceived(string siteId, object message) =>
            OnControlChannelMessageReceived?.Invoke(siteId, message);

        private void NotifyOnControlChannelErrorReceived(string siteId) =>
            OnControlChannelErrorReceived?.Invoke(siteId);

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) =>
            _communication.SendToMessage(contract);
    }
}
