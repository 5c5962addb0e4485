using System;
using System.Threading;
using Shared.Debug;

namespace Shared.Base.Types;

// The timeout is used when we have a process blocked an expected to not exceed certain time.
// However if it does, the next time it should times out, the timeout needs to double to prevent
// looping, excessive traffic or any other issue.
internal class BlockingTimeout
{
    // The timeout, after any such time, increments won't extend it
    private int _maxTimeoutMilliseconds;
    
    // Default timeout of 1s
    private const int DefaultTimeoutMilliseconds = 1000;
    private CancellationTokenSource? _timeoutCancellationTokenSource;
    private int _currentTimeout;

    public BlockingTimeout(int maxTimeoutMilliseconds = 60_000)
    {
        _maxTimeoutMilliseconds = maxTimeoutMilliseconds;
        _timeoutCancellationTokenSource = new CancellationTokenSource();
        _currentTimeout = DefaultTimeoutMilliseconds;
    }

    public void Cancel()
    {
        _timeoutCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Cancel is a no-op after this. Timeout must not be called afterwards because the source is
    /// null.
    /// </summary>
    public void Dispose()
    {
        _timeoutCancellationTokenSource?.Dispose();
        _timeoutCancellationTokenSource = null;
    }

    /// <summary>
    /// Blocks the process for "_currentTimeout" milliseconds. If the task is cancelled, an OperationCanceledException will be thrown.
    /// In other case, the internal timeout will double for the next time
    /// </summary>
    public void Timeout()
    {
        Log.Debug("Starting timeout");

        // Returns true as soon as the token is cancelled, or at once if Cancel already ran. It
        // returns false after the full wait.
        var cancelled = _timeoutCancellationTokenSource!.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout));
        if (cancelled)
        {
            Log.Debug("Timeout was cancelled!");
            // A cancelled source cannot be reset. Without a new one, every later Timeout would
            // return immediately.
            _timeoutCancellationTokenSource.Dispose();
            _timeoutCancellationTokenSource = new CancellationTokenSource();
            
            throw new OperationCanceledException();
        }
        
        // With the defaults the waits go 1000, 2000 … 32000, then 64000 is capped to 60000. A
        // cancellation leaves the value unchanged.
        _currentTimeout *= 2;
        
        if (_currentTimeout > _maxTimeoutMilliseconds)
        {
            _currentTimeout = _maxTimeoutMilliseconds;
        }
        
        Log.Debug($"Timeout increased to '{_currentTimeout}'");

    }

    public void Reset()
    {
        Log.Debug($"Timeout was reset to default value '{_currentTimeout}'");
        _currentTimeout = DefaultTimeoutMilliseconds;
    }
}
