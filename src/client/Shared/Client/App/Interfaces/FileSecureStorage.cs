using System;
using System.Buffers.Text;
using System.Collections.Generic;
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
                certificates.Add(new SecureCertificate(X509CertificateLoader.LoadPkcs12(pkcs12, null)));
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                Log.Warn($"Stored authentication certificate '{thumbprint}' is unreadable: {e.Message}");
            }
        }

        return certificates;
    }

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
