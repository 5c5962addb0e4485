/*
 * Joins the certificate read, store and remove contracts and adds a parameterless Wipe.
 */
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    public interface ICertificateManager : IReadCertificate, IStoreCertificate, IRemoveCertificate
    {
        void Wipe();
    }
}
