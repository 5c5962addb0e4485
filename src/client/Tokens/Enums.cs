/*
 * Handshake kinds Tls, Dtls and Quic, and secure certificate purposes Certificate and
 * SmartCardReader.
 */
namespace Shared.Client.Tokens
{
    public enum ConnectionHandshake
    {
        Tls,
        Dtls,
        Quic,
    }

    public enum SecureCertificatePurpose
    {
        Certificate,
        SmartCardReader,
    }
}
