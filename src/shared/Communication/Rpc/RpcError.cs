using System;
using Shared.Utility.Json;
using StreamJsonRpc.Protocol;

namespace Shared.Communication.Rpc;

/// <summary>
/// A more specific overridable exception thrown when an rpc error has been returned from the rpc invocation call.
/// Makes it more obvious for the caller as well that an RpcError has been received
/// </summary>
public class RpcException(RpcError error, string message) : Exception(message)
{
    /// <summary>
    /// Uses the error's Message as the exception message.
    /// </summary>
    public RpcException(RpcError error) : this(error, error.Message)
    {
    }

    public RpcError RpcError { get; private set; } = error;
}

/// <summary>
/// An error wrapper used to emulate an error from StreamJsonRpc.
/// This is combined with <see cref="RpcRequest{T}"/> for the host's use of the RPC
/// </summary>
public class RpcError
{
    public int? Id { get; set; }
    public long Code { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// For example, Id 3, Code -32601 and Message "x" give "[RpcError: 3:-32601:x]". A null Id
    /// prints as empty.
    /// </summary>
    public override string ToString()
        => $"[RpcError: {Id}:{Code}:{Message}]";
}
