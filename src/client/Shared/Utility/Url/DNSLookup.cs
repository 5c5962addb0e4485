using System;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    /// <summary>
    /// Resolves the host with the system resolver. Throws on failure (AggregateException) or timeout (SocketException).
    /// </summary>
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new SocketException((int)SocketError.TimedOut);
        }

        entry = lookup.Result;
    }
}
