/*
 * Asks for a VPN certificate signature over an RSA public key string and returns a string.
 */
namespace Shared.Client.Logic.Components.Controller
{
    public interface IVpnCertificateFetcher
    {
        string SignVpnCertificate(string rsaPublicKey);
    }
}
