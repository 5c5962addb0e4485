/*
 * Reads a certificate by alias as raw bytes or as P12 bytes, or lists authentication certificates.
 * Both useLocalComputer flags default to false.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    public interface IReadCertificate
    {
        byte[] GetCertificate(string alias, bool useLocalComputer = false);

        byte[] GetP12(string alias);

        List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false);
    }
}
