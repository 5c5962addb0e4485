using System;
using System.IO;
using System.Threading;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

public static class JsonRpcFactory
{
    /// <summary>
    /// Creates JSON RPC instance for a given service object.
    /// Dismissing the JSON RPC instance will result in underlying stream close().
    /// </summary>
    /// <param name="communication">message passing interface.</param>
    /// <param name="name">a name for this JsonRpc instance.</param>
    /// <param name="service">service object of an instance the controls JSON RPC methods.  Optional</param>
    public static JsonRpc CreateJsonRpc(ITextMessageCommunication communication, string name, object? service = null)
    {
        // The same stream is used for both reading and writing, and it is flushed before the
        // handler attaches to it.
        Stream stream = communication.AsStream(name);
        Log.Debug(name.CreateCallerLog("Flushing the pipe"));
        stream.Flush();

        // Messages are newline-delimited JSON formatted with System.Text.Json.
        var messageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());
        return new JsonRpc(messageHandler, service)
        {
            TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource(name),
            CancellationStrategy = new CancellationStrategy(),
        };
    }
}

/// <summary>
/// Every hook is empty, so this strategy neither forwards cancellations to the peer nor applies
/// incoming ones.
/// </summary>
public class CancellationStrategy : ICancellationStrategy
{
    public void IncomingRequestStarted(RequestId requestId, CancellationTokenSource? cancellationTokenSource)
    {
    }

    public void CancelOutboundRequest(RequestId requestId)
    {
    }

    public void OutboundRequestEnded(RequestId requestId)
    {
    }

    public void IncomingRequestEnded(RequestId requestId)
    {
    }
}
