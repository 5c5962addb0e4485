namespace Shared.Vpn;

/// <summary>
/// Error codes reported by the VPN driver (vpnd "error", site status "error") and by the native shim (VpnDriverError).
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    Unknown = 1,
    ConnectionFailed = 2,
    Timeout = 3,
    DnsLookupFailed = 4,
    BadClientCertificate = 5,
    BadServerCertificate = 6,
    BadCACertificate = 7,
    ServerNameError = 8,
    CrlMissing = 9,
    CrlCertRevoked = 10,
    SpaFailed = 11,
    ConnectionClosed = 12
}
