/*
 * Runs one UI session over JSON-RPC. The constructor turns the text-message channel into a stream,
 * frames it as newline-delimited JSON, and binds an EmpowerRpcService to answer incoming calls,
 * while outgoing notifications go through an EmpowerContractSender. Both sides share one fresh
 * session id. Nothing is read until Start; every disconnect surfaces as OnDisconnect, and Dispose
 * releases the contract logic before the RPC connection.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;
using Microsoft.VisualStudio.Threading;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class NoStackTraceJsonRpc : StreamJsonRpc.JsonRpc
    {
        public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target)
        {
        }

        /// <summary>
        /// Clears the Data part of each error response so that only the code and message from the
        /// base details reach the UI.
        /// </summary>
        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
        {
            var errorDetail = base.CreateErrorDetails(request, exception);
            errorDetail.Data = null;
            return errorDetail;
        }
    }

    public class EmpowerLiveApp : IDisposable
    {
        private readonly StreamJsonRpc.JsonRpc _jsonRpc;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

        private object JsonRpcService { get; }

        public event Action OnDisconnect;

        public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isWeb)
        {
            // Generated per instance and given to both the RPC service and the outgoing logic so
            // they refer to the same session.
            var uiSessionId = Guid.NewGuid();
            _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
            JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isWeb, uiSessionId);

            var stream = communication.AsStream("EmpowerRpc");
            var messageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
            _jsonRpc = new NoStackTraceJsonRpc(messageHandler, JsonRpcService)
            {
                ExceptionOptions = ExceptionSettings.UntrustedData,
                TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
            };

            _jsonRpc.Disconnected += JsonRpcOnDisconnected;

            var empowerContractSender = new EmpowerContractSender(_jsonRpc);
            _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, empowerContractSender, uiSessionId);
        }

        private void JsonRpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs args)
        {
            // Stream errors and local disposal are treated as routine endings and are not logged
            // as failures; a null args is not logged either.
            if (args != null && args.Reason != DisconnectedReason.StreamError && args.Reason != DisconnectedReason.LocallyDisposed)
            {
                Log.Warn(
                    $"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
            }

            // Raised for every disconnect reason, including local disposal, so the owner always
            // gets a chance to tear down.
            OnDisconnect?.Invoke();
        }

        public void Start()
        {
            _jsonRpc.StartListening();
        }

        public async Task<bool> PingAsync(int timeoutMilliseconds)
        {
            try
            {
                using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
                // A notification expects no reply, so true means the message was sent before the
                // timeout, not that the UI answered; any exception, including the timeout, yields
                // false.
                await _jsonRpc.NotifyWithParameterObjectAsync("ping", new { }).WithCancellation(tokenSource.Token);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
            _jsonRpc.Dispose();
        }
    }
}
