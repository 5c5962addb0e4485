using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Making an async request to a gateway or controller uses a function collector to collect the result of the request.
///
/// This class provides the function to collect the result of the request and provides mechanisms to wait for the
/// result.
/// </summary>
public class ControlChannelRequestHandler : IControlChannelRequestHandler
{
    private readonly string _debugName;
    /// <summary>
    /// Null means no result is waiting. CollectResult fills it and GetResult empties it.
    /// </summary>
    private AsyncRequestResult<bool> _result;
    private readonly object _requestLock;
    private readonly AutoResetEvent _waitForResult;

    public ControlChannelRequestHandler(string debugName)
    {
        _debugName = debugName;
        _requestLock = new object();
        _waitForResult = new AutoResetEvent(false);
    }

    /// <summary>
    /// All requests share one result slot, so a second result overwrites one that has not been read
    /// yet.
    /// </summary>
    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        return CollectResult;
    }

    private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
    {
        lock (_requestLock)
        {
            Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));

            if (!requestResult.Result)
            {
                Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
            }

            _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
            _waitForResult.Set();
        }
    }

    /// <summary>
    /// Call only after ResultCollected returns true; otherwise the slot is null. Reading empties
    /// the slot, and a stored exception is thrown instead of returning a value.
    /// </summary>
    public bool GetResult()
    {
        lock (_requestLock)
        {
            var result = _result;
            _result = null;

            if (result.Exception != null)
            {
                throw result.Exception;
            }

            return result.Result;
        }
    }

    public bool ResultCollected()
    {
        lock (_requestLock)
        {
            return _result != null;
        }
    }
}
