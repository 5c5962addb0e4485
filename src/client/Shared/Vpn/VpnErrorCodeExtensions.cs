using System;
using Shared.Ssl.Exceptions;

namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;

    /// <summary>
    /// Maps a failed native connection to the exception the callers handle: certificate problems let the caller
    /// try the next CA certificate, a failed lookup is a DNS problem, everything else a failed connection.
    /// </summary>
    public static Exception ToException(this VpnErrorCode code) => code switch
    {
        VpnErrorCode.BadServerCertificate or VpnErrorCode.BadCACertificate or VpnErrorCode.ServerNameError
            or VpnErrorCode.CrlMissing or VpnErrorCode.CrlCertRevoked =>
            new CertificateInvalidException(usedChainedValidation: true, $"Server certificate rejected: '{code}'."),
        VpnErrorCode.DnsLookupFailed => new DnsNotResolvedException("Failed to resolve hostname."),
        _ => new SslConnectException($"Connection failed: '{code}'.")
    };
}
