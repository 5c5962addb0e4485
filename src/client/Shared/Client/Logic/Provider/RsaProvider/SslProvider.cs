using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.RsaProvider
{
    /// <summary>
    /// Key pair and PKCS#12 of the VPN client certificate.
    /// </summary>
    public class SslProvider : ISslProvider
    {
        private const int KeySize = 2048;

        public RsaKeyPair GenerateKeyPair()
        {
            using var rsa = RSA.Create(KeySize);
            return new RsaKeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
        }

        /// <summary>
        /// Joins the certificate the controller signed (PEM or base64 DER) with the private key.
        /// </summary>
        /// <returns>PKCS#12 without password, base64.</returns>
        public string CreateCertificate(RsaKeyPair rsaKeyPair, string signedClientCertificate)
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(rsaKeyPair.PrivateKey);

            using var certificate = signedClientCertificate.Contains("-----BEGIN", StringComparison.Ordinal)
                ? X509Certificate2.CreateFromPem(signedClientCertificate)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signedClientCertificate));
            using var certificateWithKey = certificate.CopyWithPrivateKey(rsa);

            return Convert.ToBase64String(certificateWithKey.Export(X509ContentType.Pkcs12));
        }
    }
}
