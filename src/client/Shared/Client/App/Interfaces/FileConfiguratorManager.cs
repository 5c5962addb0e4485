using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// What the configurator tool hands to the headless client, in <c>headless.json</c> (0600); credentials and the
/// authentication certificate go to the secure storage. The profile link and the certificate name are handed on to the
/// settings, where the setup and the certificate login look for them, the credentials to those of the selected profile,
/// where its login looks for them.
/// </summary>
public class FileConfiguratorManager : IConfiguratorManager
{
    private const string ServiceCredentialsId = "headless-service";
    private const string ControllerUrlKey = "ControllerUrl";
    private const string PreferredCertificateKey = "PreferredAuthenticationCertificateName";
    private const string CertificateKey = "AuthenticationCertificate";

    private readonly string _directory;
    private readonly string _path;
    private readonly FileSettingsManager _settingsManager;
    private readonly FileSecureStorage _secureStorage;
    private readonly object _lock = new();
    private JsonObject _values = new();

    public FileConfiguratorManager(string directory, FileSettingsManager settingsManager, FileSecureStorage secureStorage)
    {
        _directory = directory;
        _path = Path.Combine(directory, "headless.json");
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        ReloadConfiguration();
    }

    public Uri? ControllerUrl
    {
        get => Get(ControllerUrlKey) is { } link ? new Uri(link) : null;
        set
        {
            Set(ControllerUrlKey, value?.OriginalString);
            _settingsManager.ControllerUrl = value;
        }
    }

    public string? PreferredAuthenticationCertificateName
    {
        get => Get(PreferredCertificateKey);
        set => Set(PreferredCertificateKey, value);
    }

    public void ReloadConfiguration()
    {
        lock (_lock)
        {
            try
            {
                _values = File.Exists(_path) && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject values
                    ? values
                    : new JsonObject();
            }
            catch (JsonException e)
            {
                Log.Warn($"Configuration '{_path}' is unreadable, starting without: {e.Message}");
                _values = new JsonObject();
            }
        }
        _settingsManager.ControllerUrl = ControllerUrl;
        _settingsManager.PreferredAuthenticationCertificateName =
            PreferredAuthenticationCertificateName ?? GetAuthenticationCert()?.Name;
        if (_settingsManager.Profile is { } profile && GetCredentials() is { } credentials)
        {
            _secureStorage.StoreCredentials(credentials, profile);
        }
    }

    public void RemoveControllerUrl() => ControllerUrl = null;

    public void RemoveProfilesControlledByAdminCollectives() => _settingsManager.ProfilesControlledByAdminCollectives = [];

    /// <summary>
    /// Each reload hands the credentials on to the profile selected then, also to profiles removed since, whose id comes
    /// back with their link; the service stores no others, so all go.
    /// </summary>
    public void RemoveCredentials() => _secureStorage.RemoveAllCredentials();

    public void RemoveCaCert(string hostname) => _secureStorage.RemoveCaCertificate(hostname);

    public void RemoveAuthenticationCertificateName()
    {
        if (Get(CertificateKey) is { } thumbprint)
        {
            _secureStorage.RemoveAuthenticationCertificate(thumbprint);
        }
        Set(CertificateKey, null);
        Set(PreferredCertificateKey, null);
    }

    public void StoreCredentials(Credentials credentials) => _secureStorage.StoreCredentials(credentials, ServiceCredentialsId);

    public Credentials? GetCredentials() => _secureStorage.FetchCredentials(ServiceCredentialsId);

    public string StoreAuthenticationCert(string authenticationCertificatePath, string? authenticationCertificatePassword)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12FromFile(authenticationCertificatePath,
            authenticationCertificatePassword, X509KeyStorageFlags.Exportable);
        if (!certificate.HasPrivateKey)
        {
            throw new ArgumentException($"'{authenticationCertificatePath}' holds no private key.");
        }

        if (Get(CertificateKey) is { } previous)
        {
            _secureStorage.RemoveAuthenticationCertificate(previous);
        }
        Set(CertificateKey, _secureStorage.StoreAuthenticationCertificate(certificate));
        return certificate.GetNameInfo(X509NameType.SimpleName, false);
    }

    public SecureCertificate? GetAuthenticationCert()
    {
        var thumbprint = Get(CertificateKey);
        return thumbprint == null ? null : _secureStorage.FetchAuthenticationCertificates().Find(certificate => certificate.Id == thumbprint);
    }

    private string? Get(string key)
    {
        lock (_lock)
        {
            return _values[key]?.GetValue<string>();
        }
    }

    private void Set(string key, string? value)
    {
        lock (_lock)
        {
            _values[key] = value;
            Filesystem.CreateDirectory(_directory);
            Filesystem.WritePrivateFile(_path, _values.ToJsonString());
        }
    }
}
