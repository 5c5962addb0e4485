/*
 * Carries all traffic between the client and the VPN driver process over an RPC link. Outgoing
 * calls go through SendRequest (which waits for a reply) or SendNotification (which does not).
 * When the transport fails, both signal Disconnected and rethrow as IOException. When the driver
 * itself reports an error, SendRequest raises OnError and throws RpcException. The public Handle
 * methods and SendToMessage re-raise what the driver reports as events, which VpnDriver subscribes
 * to. A mum mapping held through SslWrapper follows the deploy state: it is added after a deploy
 * and removed on undeploy, close or disconnect, but only when enabling succeeded at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Json = Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        private readonly VpnRpc _rpc;
        /// <summary>
        /// Set only in the constructor, when shim_mum_enable returns OK; every later mum mapping
        /// call is skipped while it is false.
        /// </summary>
        private readonly bool _isMultiClient;
        
        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        /// <summary>
        /// VpnDriver reacts to Disconnected by clearing its synchronized site config and marking
        /// itself not connected, which forces a full redeploy on the next synchronize.
        /// </summary>
        public event CommunicationStatusChangedDelegate OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event PauseOrResumeDelegate OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The service is given this instance before _rpc exists, so it holds a reference back
            // to the object that owns the link.
            var rpcService = new VpnDriverRpcService(this);

            _rpc = new VpnRpc(rpcService, vpnDriverCommunicationFactory);
            // A link dropped by the RPC layer goes through the same path as a failed send:
            // Disconnected is raised and the mum mapping is removed.
            _rpc.OnDisconnected += HandleDisconnect;
            
            // There are three outcomes: OK turns the mum mapping on, NO_DLL leaves it off without
            // logging, and any other result leaves it off with a warning.
            var shimResult = SslWrapper.shim_mum_enable();
            if(shimResult == SslWrapper.ShimMumResult.OK)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else if(shimResult != SslWrapper.ShimMumResult.NO_DLL)
            {
                Log.Warn($"Multi-user install found, but filter failed to load, error={shimResult}");
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var action =  pause ? "Pause" : "Resume";
            
            Log.Info($"'{action}' received from the driver.");
            
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        public void Connect()
        {
            _rpc.Connect();
            // Connected is raised before the hello is sent. HandleHello swallows IOException, so
            // Connect still reports Connected even if that first notification fails.
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if(_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }
        
        private void MumAddMapping(string? ip)
        {
            if(_isMultiClient && ip != null)
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        public void Close()
        {
            // Disconnected is signalled before the link is closed, so subscribers learn of the
            // loss even if _rpc.Close throws.
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            // This needs at least one site; VpnDriver calls Deploy only when Sites.Count is above
            // zero. The mapping is added only after the request returns without an exception, and
            // a null AllocatedIpv4 adds nothing.
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            // Undeploy is sent as a notification, so no reply is awaited. The mapping is removed
            // only if sending did not throw.
            SendNotification("undeploy", null);
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var levelString = logLevel.ToString();
            // The string becomes the single element of the params array. The driver replies 0 for
            // success; any other value, including a missing reply read as 0 for int, is compared
            // as it stands.
            var result = SendRequest<int>("setloglevel", levelString);

            if (result != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                SendRequest("log-extra-info", null, 1000); // Note 1s timeout.
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
                // This is expected to happen if client or driver is in the process of restarting. Thus we ignore it.
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        private void SendNotification(string method, object? parameter)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                // Only the exception message is kept in the rethrown IOException; the original
                // type and inner exceptions are not passed on.
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        private void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException ex) when (ex.InnerException is RemoteInvocationException invocationException)
            {
                // This catch must come before the general one below, because an AggregateException
                // would match that filter too. Here the driver answered with an error, so the code
                // is cast to VpnErrorCode, sent to OnError, and then surfaced as RpcException;
                // VpnDriver rethrows that during synchronize.
                HandleError((VpnErrorCode)invocationException.ErrorCode, invocationException.Message);
                throw new RpcException(new RpcError
                {
                    Code = invocationException.ErrorCode,
                    Message = invocationException.Message
                });
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                // The link is closed before Disconnected is raised. The generic overload below
                // signals Disconnected without closing it.
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(ex.Message);
            }
        }

        private T? SendRequest<T>(string method, params object[]? parameters)
        {
            T? answer;
            try
            {
                answer = _rpc.Request<T>(method, parameters);
            }
            catch (AggregateException ex) when (ex.InnerException is RemoteInvocationException invocationException)
            {
                HandleError((VpnErrorCode)invocationException.ErrorCode, invocationException.Message);
                throw new RpcException(new RpcError
                {
                    Code = invocationException.ErrorCode,
                    Message = invocationException.Message
                });
            }
            catch (Exception ex) when (ex is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(ex.Message);
            }

            return answer;
        }

        /*
         * Callback's for interface methods
         */
        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        /// <summary>
        /// Handles errors reported by the driver.
        /// </summary>
        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        /// <summary>
        /// Handles status reports from the driver.
        /// </summary>
        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string? ip4, string? ip6)
        {
            if (Log.IsDebugEnabled)
            {
                // Serializing every status is skipped unless debug logging is on.
                Log.Debug($"OnStatus: '{Json.Serializer.ToJson(sites)}'");
            }

            // The raw dictionary is wrapped in a Sites value. VpnDriver logs its statuses and
            // turns each Disconnected site into a control channel error for that site id.
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        /// <summary>
        /// Sends arbitrary message to a gateway. The message and the reply are not examined by the client but simply
        /// passed straight through the vpn driver.
        /// </summary>
        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled) {
                Log.Trace($"'{Json.Serializer.ToJson(contract)}'");
            }

            contract.Id = "staticid"; // No need for random ID at this point.
            SendNotification("send-to", contract);
        }

        /// <summary>
        /// Handles a message from a gateway. These messages need not be related to any "send-to".
        /// </summary>
        public void HandleOnSendToMessage(string id, string siteId, object? message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Json.Serializer.ToJson(message)}'");
            }

            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        /// <summary>
        /// Handles a error sent from the vpn driver that gateway lost connection.
        /// </summary>
        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        public void HandleHello()
        {
            // Send a 'hello' to the vpn driver without waiting for the reply. If this method is called when driver is
            // already connected (which is by design right now) we will receive a reply from one of the earlier hello's
            // which would be out of sync.
            try
            {
                SendNotification("hello", null);
            }
            catch (IOException ex)
            {
                Log.Warn($"Unable to send notification '{ex.Message}'");
            }
        }

        /*
         * Internal communication methods
         */
        private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string? ip4, string? ip6) =>
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status) => OnStatusChanged?.Invoke(status);
        
        public delegate void PauseOrResumeDelegate(bool pause);
        
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
    }
}
