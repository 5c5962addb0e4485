// Stand-in for the product's controller, written from the client's callers: its CA. GET /certificate/ca gives
// the CA as base64 DER (the profile link carries the lower-case hex SHA-256 of that DER); POST
// /certificate/sign gets the PEM SubjectPublicKeyInfo that SslProvider makes and returns a PEM certificate whose
// subject is the claims token's distinguished name. It also issues the TLS server certificate that the stand-in presents.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Stubs.Controller;

internal sealed class CertificateAuthority
{
    private CertificateAuthority(X509Certificate2 certificate)
    {
        Certificate = certificate;
    }

    /// <summary>The CA certificate with its private key.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>Base64 DER, as GET /certificate/ca serves it.</summary>
    public string Base64Der => Convert.ToBase64String(Certificate.RawData);

    /// <summary>Lower-case hex SHA-256 of the DER, as the profile link carries it.</summary>
    public string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));

    public static CertificateAuthority Create(string commonName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return new CertificateAuthority(request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5)));
    }

    /// <summary>Signs a client public key (PEM "PUBLIC KEY", RSA or EC) for a 30-day client certificate.</summary>
    /// <exception cref="CryptographicException">The key is not a PEM SubjectPublicKeyInfo.</exception>
    /// <exception cref="ArgumentException">The key is not a PEM SubjectPublicKeyInfo.</exception>
    public string SignPublicKey(string publicKeyPem, string distinguishedName)
    {
        var fields = PemEncoding.Find(publicKeyPem);
        if (publicKeyPem[fields.Label] != "PUBLIC KEY")
        {
            throw new CryptographicException($"Expected a PEM 'PUBLIC KEY', got '{publicKeyPem[fields.Label]}'.");
        }

        var publicKey = PublicKey.CreateFromSubjectPublicKeyInfo(
            Convert.FromBase64String(publicKeyPem[fields.Base64Data]), out _);
        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), publicKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false)); // client authentication
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));

        var now = DateTimeOffset.UtcNow;
        var notAfter = now.AddDays(30);
        using var caKey = Certificate.GetRSAPrivateKey()!;
        using var certificate = request.Create(Certificate.SubjectName,
            X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1), now.AddMinutes(-5),
            notAfter < Certificate.NotAfter ? notAfter : Certificate.NotAfter, RandomNumberGenerator.GetBytes(16));
        return certificate.ExportCertificatePem();
    }

    /// <summary>A TLS server certificate for 127.0.0.1 and localhost issued by this CA, with its private key.</summary>
    public X509Certificate2 IssueServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // server authentication
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));

        using var certificate = request.Create(Certificate, DateTimeOffset.UtcNow.AddMinutes(-5), Certificate.NotAfter,
            RandomNumberGenerator.GetBytes(16));
        using var withKey = certificate.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>True when <paramref name="certificate"/> chains up to one of <paramref name="roots"/>.</summary>
    public static bool Chains(X509Certificate2 certificate, IEnumerable<X509Certificate2> roots)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.AddRange(roots.ToArray());
        return chain.Build(certificate);
    }
}
