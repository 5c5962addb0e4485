namespace Shared.Client.Types.RsaKey
{
    public class RsaKeyPair
    {
        public RsaKeyPair(string publicKey, string privateKey)
        {
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        /// <summary>
        /// PEM, SubjectPublicKeyInfo.
        /// </summary>
        public string PublicKey { get; }

        /// <summary>
        /// PEM, PKCS#8.
        /// </summary>
        public string PrivateKey { get; }
    }
}
