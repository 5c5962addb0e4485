/*
 * Resolves a URL's host and returns a copy of the URL with the host replaced by the first resolved
 * address. The out parameter receives the full address list. IP-literal hosts skip DNS and yield a
 * one-element list. Any exception, including an empty result list, is logged as a warning and
 * produces null, with ips possibly still null.
 */
using System;
using System.Net;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    public static Uri? Lookup(Uri url, out IPAddress[]? ips)
    {
        ips = null;

        try
        {
            var host = url.Host;
            Log.Info($"Resolving hostname '{host}'");
            if (!IPAddress.TryParse(host, out var address))
            {
                DNSLookup.Resolve(host, 10, out var entry);
                // Only the first returned address is used for the URL; the others are reported
                // only through ips.
                host = entry.AddressList[0].ToString();
                ips = entry.AddressList;
                Log.Info($"Resolved IPs: {ips.ToArrayString()}");
            }
            else
            {
                ips = [address];
            }
            var uriBuilder = new UriBuilder(url)
            {
                Host = host
            };
            return uriBuilder.Uri;
        }
        catch (AggregateException ex)
        {
            // AggregateException wraps the real cause, so the inner message is the one logged.
            Log.Warn($"Lookup of '{url?.Host}' failed: {ex.InnerException?.Message}");
        }
        catch (Exception ex)
        {
            Log.Warn($"Lookup of '{url?.Host}' failed: {ex.Message}");
        }

        return null;
    }

    public static Uri? Lookup(Uri url)
    {
        return Lookup(url, out _);
    }
}
