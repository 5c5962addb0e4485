using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secure storage in a folder of the user: a sub-folder per kind of entry, one file per entry (0600) named by the
/// base64url of its key.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    private const string CredentialsKind = "credentials";
    private const string OidcKind = "oidc";
    private const string OnBoardingKind = "onboarding";
    private const string CaKind = "ca";
    private const string NextCaKind = "nextca";
    private const string ClientCertificateKind = "clientcert";
    private const string AuthenticationCertificateKind = "authcert";
    private const string ProfileKind = "profiles";
    private const string ProfileConfigurationKind = "profileconfig";
    private const string DataOid = "1.2.840.113549.1.7.1";
    private const string CertificateBagOid = "1.2.840.113549.1.12.10.1.3";
    private static readonly Asn1Tag Explicit0 = new(TagClass.ContextSpecific, 0);

    private readonly string _directory;
    private readonly object _lock = new();

    /// <summary>Never raised: nobody else writes the folder.</summary>
    public event Action? OnReload;

    public FileSecureStorage(string directory)
    {
        _directory = directory;
    }

    public void StoreCredentials(Credentials credentials, string profileId) =>
        Write(CredentialsKind, profileId, credentials.ToJson());

    public Credentials? FetchCredentials(string profileId) => Read(CredentialsKind, profileId)?.ToObject<Credentials>();

    public void RemoveCredentials(string profileId) => Delete(CredentialsKind, profileId);

    public void RemoveAllCredentials()
    {
        foreach (var profileId in Keys(CredentialsKind))
        {
            Delete(CredentialsKind, profileId);
        }
    }

    public string? FetchOidcRefreshToken(string id) => Read(OidcKind, id);

    public void StoreOidcRefreshToken(string id, string data) => Write(OidcKind, id, data);

    public void RemoveOidcRefreshToken(string id) => Delete(OidcKind, id);

    public void StoreOnBoardingCookie(string key, string value) => Write(OnBoardingKind, key, value);

    public string? FetchOnBoardingCookie(string key) => Read(OnBoardingKind, key);

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        Write(CaKind, hostname, base64EncodedCaCertificate);

    public string? FetchCaCertificate(string hostname, bool useSystemStore) => Read(CaKind, hostname);

    public void RemoveCaCertificate(string hostname) => Delete(CaKind, hostname);

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        Write(NextCaKind, hostname, base64EncodedCaCertificate);

    public string? FetchNextCaCertificate(string hostname) => Read(NextCaKind, hostname);

    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        lock (_lock)
        {
            var nextCaCertificate = Read(NextCaKind, hostname);
            if (nextCaCertificate != null)
            {
                Write(CaKind, hostname, nextCaCertificate);
                Delete(NextCaKind, hostname);
            }

            foreach (var key in Keys(OnBoardingKind).Where(key => key.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)))
            {
                Write(OnBoardingKind, nextOnBoardingPrefix + key[previousOnBoardingPrefix.Length..], Read(OnBoardingKind, key)!);
                Delete(OnBoardingKind, key);
            }
        }
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) =>
        Write(ClientCertificateKind, distinguishedName, base64EncodedPkcs12);

    public string? FetchClientCertificate(string distinguishedName) => Read(ClientCertificateKind, distinguishedName);

    public void RemoveClientCertificate(string distinguishedName) => Delete(ClientCertificateKind, distinguishedName);

    /// <summary>
    /// Stores an authentication certificate of the user with its private key, as PKCS#12 without password.
    /// </summary>
    /// <returns>The thumbprint of the certificate.</returns>
    public string StoreAuthenticationCertificate(X509Certificate2 certificate)
    {
        Write(AuthenticationCertificateKind, certificate.Thumbprint, Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12)));
        return certificate.Thumbprint;
    }

    public void RemoveAuthenticationCertificate(string thumbprint) => Delete(AuthenticationCertificateKind, thumbprint);

    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        var certificates = new List<SecureCertificate>();
        foreach (var thumbprint in Keys(AuthenticationCertificateKind))
        {
            try
            {
                var pkcs12 = Convert.FromBase64String(Read(AuthenticationCertificateKind, thumbprint) ?? string.Empty);
                SecureCertificate certificate;
                try
                {
                    certificate = new SecureCertificate(X509CertificateLoader.LoadPkcs12(pkcs12, null));
                }
                catch (CryptographicException) when (ReadLockedCertificate(pkcs12, thumbprint) is { } locked)
                {
                    certificate = new SecureCertificate(locked, SecureCertificatePurpose.SmartCardReader) { Pkcs12 = pkcs12 };
                }
                certificates.Add(certificate);
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                Log.Warn($"Stored authentication certificate '{thumbprint}' is unreadable: {e.Message}");
            }
        }

        return certificates;
    }

    /// <summary>
    /// The certificate of a PKCS#12 whose private key is protected by a password while its certificates are not
    /// (openssl pkcs12 -export -certpbe NONE): it plays a smart card whose PIN is that password.
    /// </summary>
    /// <returns>The certificate named by the key (or the first), null when all are encrypted.</returns>
    private static X509Certificate2? ReadLockedCertificate(byte[] pkcs12, string key)
    {
        var pfx = new AsnReader(pkcs12, AsnEncodingRules.BER).ReadSequence();
        pfx.ReadInteger();
        var authenticatedSafe = Data(pfx.ReadSequence());
        var certificates = new List<X509Certificate2>();
        while (authenticatedSafe?.HasData == true)
        {
            var bags = Data(authenticatedSafe.ReadSequence());
            while (bags?.HasData == true)
            {
                var bag = bags.ReadSequence();
                if (bag.ReadObjectIdentifier() == CertificateBagOid)
                {
                    var certificateBag = bag.ReadSequence(Explicit0).ReadSequence();
                    certificateBag.ReadObjectIdentifier();
                    certificates.Add(X509CertificateLoader.LoadCertificate(certificateBag.ReadSequence(Explicit0).ReadOctetString()));
                }
            }
        }

        return certificates.Find(certificate => certificate.Thumbprint == key) ?? certificates.FirstOrDefault();
    }

    /// <returns>The SEQUENCE inside a ContentInfo of type data; null for other types (encrypted).</returns>
    private static AsnReader? Data(AsnReader contentInfo) => contentInfo.ReadObjectIdentifier() == DataOid
        ? new AsnReader(contentInfo.ReadSequence(Explicit0).ReadOctetString(), AsnEncodingRules.BER).ReadSequence()
        : null;

    public List<string> FetchProfileIds() => Keys(ProfileKind).ToList();

    public void StoreProfile(string id, string data) => Write(ProfileKind, id, data);

    public string? LoadProfile(string id) => Read(ProfileKind, id);

    public void RemoveProfile(string id) => Delete(ProfileKind, id);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
        Write(ProfileConfigurationKind, configuringCollectiveIdentifier, data);

    public IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        lock (_lock)
        {
            var configurations = new List<(string, string)>();
            foreach (var key in Keys(ProfileConfigurationKind))
            {
                if (Read(ProfileConfigurationKind, key) is { } data)
                {
                    configurations.Add((key, data));
                }
                Delete(ProfileConfigurationKind, key);
            }

            return configurations;
        }
    }

    public void Wipe()
    {
        lock (_lock)
        {
            Log.Info($"Wiping secure storage '{_directory}'.");
            if (Directory.Exists(_directory))
            {
                Directory.Delete(_directory, true);
            }
        }
    }

    private string EntryPath(string kind, string key) =>
        Path.Combine(_directory, kind, Base64Url.EncodeToString(Encoding.UTF8.GetBytes(key)));

    private string? Read(string kind, string key)
    {
        lock (_lock)
        {
            var path = EntryPath(kind, key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    private void Write(string kind, string key, string value)
    {
        lock (_lock)
        {
            Filesystem.CreateDirectory(Path.Combine(_directory, kind));
            Filesystem.WritePrivateFile(EntryPath(kind, key), value);
        }
    }

    private void Delete(string kind, string key)
    {
        lock (_lock)
        {
            if (Directory.Exists(Path.Combine(_directory, kind))) File.Delete(EntryPath(kind, key));
        }
    }

    private IEnumerable<string> Keys(string kind)
    {
        lock (_lock)
        {
            var folder = Path.Combine(_directory, kind);
            if (!Directory.Exists(folder))
            {
                return [];
            }

            return Directory.EnumerateFiles(folder)
                .Select(Path.GetFileName)
                .Where(name => !name!.EndsWith(".tmp", StringComparison.Ordinal))
                .Select(name => Encoding.UTF8.GetString(Base64Url.DecodeFromChars(name)))
                .ToList();
        }
    }
}
