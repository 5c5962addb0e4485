/*
 * Resolves a host URI to a shuffled list of IP addresses and hands out REST connections one
 * address at a time. ResolveIps must run first. HasMoreIps, NextIp and CreateRest then walk the
 * list through the shared index _ipPos, so a caller tries an address, advances on failure and
 * stops when the list is used up.
 */
using System;
using System.Diagnostics;
using System.Net;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using Shared.Utility.Url;

namespace Shared.Communication.Rest.Factory;

public class JsonRestConnectionFactory(Uri uri, int? connectionTimeout = null)
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private Uri _uri = uri;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int? _connectionTimeout = connectionTimeout;

    private IPAddress[] _lookUpIPs;
    private int _ipPos;

    public void ResolveIps()
    {
        IPAddress previousIP = null;
        // The first address of the old list was put in front by the last resolve, and it is kept
        // here so it stays first after the reshuffle.
        if (_lookUpIPs is not null)
        {
            previousIP = _lookUpIPs[0];
        }

        _ipPos = 0;
        UrlLookup.Lookup(_uri, out IPAddress[] newLookUpIPs);
        if (newLookUpIPs is null)
        {
            // With no lookup result and no earlier list, _lookUpIPs stays null, and HasMoreIps
            // then returns false.
            if (_lookUpIPs is null)
            {
                return;
            }

            Log.Info($"Falling back to the previous IP list: {_lookUpIPs.ToArrayString()}");
        }
        else
        {
            _lookUpIPs = newLookUpIPs;
        }

        _lookUpIPs.Randomize();
        PrioritizePreferredIp(previousIP, _lookUpIPs);
    }

    public static void PrioritizePreferredIp(IPAddress previousIP, IPAddress[] lookUpIPs)
    {
        if (previousIP is not null)
        {
            var index = Array.FindIndex(lookUpIPs, ip => ip.Equals(previousIP));
            if (index == -1 || lookUpIPs[0] == previousIP)
            {
                return;
            }

            // Shift example: for [B, C, A] with previous A, index is 2, and the elements slide
            // right to give [B, B, C]. A then goes in front to give [A, B, C], and the rest keep
            // their shuffled order.
            while (index > 0)
            {
                lookUpIPs[index] = lookUpIPs[index - 1];
                index--;
            }

            lookUpIPs[0] = previousIP;
        }
    }

    public bool HasMoreIps() => _ipPos < _lookUpIPs?.Length;

    public void NextIp() => _ipPos++;

    public RestBase CreateRest(string caCertificate, SpaConfig spa, string overrideSrcIp)
    {
        var requestIp = _lookUpIPs?[_ipPos].ToString();
        return JsonRestFactory.CreateJsonRest(_uri, caCertificate, spa, overrideSrcIp, _connectionTimeout, requestIp);
    }
}
