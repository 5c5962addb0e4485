using System;
using System.IO;
using Shared.Communication.Rest;
using Shared.Debug;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public partial class RestFetcher
{
    /// <summary>
    /// Runs the request on the kept-alive connection, connecting first if needed.
    /// When the connection is lost, reconnects and retries once, unless it was reset meanwhile; HTTP errors propagate unchanged.
    /// </summary>
    private T MakeRequest<T>(Func<RestBase, T> request)
    {
        if (_restConnection is null)
        {
            Connect();
        }

        try
        {
            return request(_restConnection);
        }
        catch (IOException e) when (!_resetting)
        {
            Log.Debug($"Request failed: '{e.Message}'. Reconnecting and trying again.");
            _restConnection?.Dispose();
            _restConnection = null;
            Connect();
            return request(_restConnection);
        }
    }
}
