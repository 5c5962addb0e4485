using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Xunit;

namespace Security.Tests.Login;

public class CredentialsAndCertificateTests
{
    [Fact]
    public void PasswordEncryptedByTheUiWithTheAgreedKeyIsDecrypted()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes("pässword");
        var (cipher, tag) = (new byte[plain.Length], new byte[16]);
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, plain, cipher, tag);

        var password = Crypto.DecryptUsingKey(Convert.ToBase64String([.. nonce, .. cipher, .. tag]), Convert.ToBase64String(key));

        Assert.Equal("pässword", password);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CertificateLoginSendsDataSignedWithTheCertificateKey(bool ecdsa)
    {
        using AsymmetricAlgorithm key = ecdsa ? ECDsa.Create() : RSA.Create(2048);
        var request = key is ECDsa ec ? new CertificateRequest("CN=alice", ec, HashAlgorithmName.SHA256)
            : new CertificateRequest("CN=alice", (RSA)key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var provider = new CertificateProvider { SecureCertificate = new SecureCertificate(certificate) };

        provider.CreateSignedData(null);

        var signed = provider.SignedData!;
        using var sent = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed.Certificate));
        var (data, signature) = (Convert.FromBase64String(signed.Data), Convert.FromBase64String(signed.Signature));
        Assert.True(ecdsa ? sent.GetECDsaPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256)
            : sent.GetRSAPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
