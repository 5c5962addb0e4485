/*
 * Stores certificate or P12 bytes under an alias. The password-taking authentication P12 variant
 * gets no alias and returns a string.
 */
namespace Shared.Cryptography.Interface.Certificate
{
    public interface IStoreCertificate
    {
        void StoreCertificate(string alias, byte[] certificate);

        void StoreP12(string alias, byte[] p12);

        string StoreAuthenticationP12(byte[] p12, string password);
    }
}
