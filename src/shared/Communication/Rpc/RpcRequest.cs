using System;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc;

public abstract class RpcRequestBase
{
    public string Method;
    public int Id;
    public object? Parameters;

    public abstract bool TrySetResult(object result);
    public abstract bool TrySetException(Exception e);
}

/// <summary>
/// A wrapper used to emulate th request/response format used internally by StreamJsonRpc and bring it into the host.
/// This can now be used on the both the host or backend portions of the RPC communication.
/// <see cref="RpcError"/> combines with this class for the host's use of the RPC
/// </summary>
public class RpcRequest<T> : RpcRequestBase
{
    public T Result { get; set; }
    public TaskCompletionSource<T> TaskCompletion { get; set; }

    /// <summary>
    /// Returns true without doing anything when there is no TaskCompletion. Returns false when the
    /// conversion fails (which faults the task) or when the task was already completed.
    /// </summary>
    public override bool TrySetResult(object result)
    {
        if (TaskCompletion is null)
        {
            return true;
        }

        var success = false;
        try
        {
            // Null, bool, string, or a T of object[] are cast directly. Anything else is turned
            // into a string and parsed as JSON into T. A failed cast, such as null for a
            // value-type T, faults the task.
            if (result is null or bool or string || typeof(T) == typeof(object[]))
            {
                Result = (T)result;
            }
            else
            {
                var str = result.ToString();
                Result = Serializer.ToObject<T>(str, null);
            }
            success = true;
        }
        catch (Exception e)
        {
            Log.Debug("Can not set result for task. " + e.Message);
            TaskCompletion.TrySetException(e);
        }

        return success && TaskCompletion.TrySetResult(Result);
    }

    /// <summary>
    /// Returns false when the task was already completed.
    /// </summary>
    public override bool TrySetException(Exception e)
    {
        if (TaskCompletion is null)
        {
            return true;
        }

        Log.Trace($"TrySetException for request {e}");
        return TaskCompletion.TrySetException(e);
    }
}
