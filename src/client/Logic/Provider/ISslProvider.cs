/*
 * Generates an RSA key pair, and builds a certificate string from that pair and a signed client
 * certificate.
 */
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider
{
    public interface ISslProvider
    {
        RsaKeyPair GenerateKeyPair();

        string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate);
    }
}
