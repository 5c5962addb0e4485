using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secure storage of the web client: the entries are in memory and the browser keeps them as a blob, the base64 of
/// the JSON <c>{kind: {key: value}}</c>. Every change hands the new blob to the UI (<see cref="OnChanged"/>, joined to
/// StatusProvider.SendStoredSettings at the start); the UI hands it back with <c>ready</c> (<see cref="SaveFromBlob"/>).
/// </summary>
public class WebSecureStorage : ISecureStorage
{
    private const string CredentialsKind = "credentials";
    private const string OidcKind = "oidc";
    private const string OnBoardingKind = "onboarding";
    private const string CaKind = "ca";
    private const string NextCaKind = "nextca";
    private const string ClientCertificateKind = "clientcert";
    private const string ProfileKind = "profiles";
    private const string ProfileConfigurationKind = "profileconfig";

    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _lock = new();
    private Dictionary<string, Dictionary<string, string>> _entries = new();
    private string _blob = Encode(new Dictionary<string, Dictionary<string, string>>());

    public event Action? OnReload;

    /// <summary>Raised with the new blob after every change of an entry.</summary>
    public event Action<string>? OnChanged;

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

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) =>
        Write(NextCaKind, hostname, base64EncodedCaCertificate);

    public string? FetchNextCaCertificate(string hostname) => Read(NextCaKind, hostname);

    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix) =>
        Change(entries =>
        {
            if (Entries(entries, NextCaKind).Remove(hostname, out var nextCaCertificate))
            {
                Entries(entries, CaKind)[hostname] = nextCaCertificate;
            }

            var cookies = Entries(entries, OnBoardingKind);
            foreach (var key in cookies.Keys.Where(key => key.StartsWith(previousOnBoardingPrefix, StringComparison.Ordinal)).ToList())
            {
                cookies.Remove(key, out var cookie);
                cookies[nextOnBoardingPrefix + key[previousOnBoardingPrefix.Length..]] = cookie!;
            }
        });

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) =>
        Write(ClientCertificateKind, distinguishedName, base64EncodedPkcs12);

    public string? FetchClientCertificate(string distinguishedName) => Read(ClientCertificateKind, distinguishedName);

    public void RemoveClientCertificate(string distinguishedName) => Delete(ClientCertificateKind, distinguishedName);

    /// <summary>The browser hands the client no certificates of the user's own.</summary>
    public List<SecureCertificate> FetchAuthenticationCertificates() => [];

    public List<string> FetchProfileIds()
    {
        lock (_lock)
        {
            return _entries.TryGetValue(ProfileKind, out var profiles) ? profiles.Keys.ToList() : [];
        }
    }

    public void StoreProfile(string id, string data) => Write(ProfileKind, id, data);

    public string? LoadProfile(string id) => Read(ProfileKind, id);

    public void RemoveProfile(string id) => Delete(ProfileKind, id);

    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) =>
        Write(ProfileConfigurationKind, configuringCollectiveIdentifier, data);

    public IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        var configurations = new List<(string, string)>();
        Change(entries =>
        {
            configurations.AddRange(Entries(entries, ProfileConfigurationKind).Select(entry => (entry.Key, entry.Value)));
            entries.Remove(ProfileConfigurationKind);
        });
        return configurations;
    }

    /// <summary>
    /// The browser keeps this storage, and Setup.ReloadProfilesForWeb wipes it right before it reads the profiles
    /// that <see cref="SaveFromBlob"/> restored: the client drops its decoded entries and takes them again from the
    /// blob it last handed to or got from the UI.
    /// </summary>
    public void Wipe()
    {
        lock (_lock)
        {
            Log.Info("Taking the web secure storage again from the browser's copy.");
            _entries = Decode(_blob);
        }
    }

    /// <summary>Restores every entry from the blob the UI kept, then raises <see cref="OnReload"/>.</summary>
    public void SaveFromBlob(string blob)
    {
        try
        {
            var entries = Decode(blob);
            lock (_lock)
            {
                _entries = entries;
                _blob = blob;
            }
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            Log.Warn($"The stored settings from the UI are unreadable, kept the current ones: {e.Message}");
            return;
        }

        Log.Info("Secure storage restored from the UI's stored settings.");
        OnReload?.Invoke();
    }

    private string? Read(string kind, string key)
    {
        lock (_lock)
        {
            return _entries.TryGetValue(kind, out var entries) && entries.TryGetValue(key, out var value) ? value : null;
        }
    }

    private void Write(string kind, string key, string value) => Change(entries => Entries(entries, kind)[key] = value);

    private void Delete(string kind, string key) => Change(entries => Entries(entries, kind).Remove(key));

    /// <summary>Makes the change and hands the new blob to the UI when an entry changed.</summary>
    private void Change(Action<Dictionary<string, Dictionary<string, string>>> change)
    {
        lock (_lock)
        {
            change(_entries);
            var blob = Encode(_entries);
            if (blob == _blob)
            {
                return;
            }

            _blob = blob;
            OnChanged?.Invoke(blob);
        }
    }

    private static Dictionary<string, string> Entries(Dictionary<string, Dictionary<string, string>> entries, string kind) =>
        entries.TryGetValue(kind, out var ofKind) ? ofKind : entries[kind] = new Dictionary<string, string>();

    private static string Encode(Dictionary<string, Dictionary<string, string>> entries) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(entries.Where(kind => kind.Value.Count > 0)
            .ToDictionary(kind => kind.Key, kind => kind.Value), Compact));

    /// <exception cref="FormatException">Not base64.</exception>
    /// <exception cref="JsonException">Not the JSON of the entries.</exception>
    private static Dictionary<string, Dictionary<string, string>> Decode(string blob) =>
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(Convert.FromBase64String(blob))
        ?? throw new JsonException("The stored settings are null.");
}
