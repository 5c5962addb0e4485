/*
 * Defines storage for credentials, OIDC refresh tokens, onboarding cookies, CA and client
 * certificates, and profile data, keyed by profile id, hostname or distinguished name.
 * Certificates pass in and out as Base64 strings. A few members carry default bodies, so
 * implementers may leave them out.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    void StoreCredentials(Credentials credentials, string profileId);
    /// <summary>
    /// Counts credentials as present only when fetching returns a non-null value that its own
    /// IsNullOrEmpty reports as non-empty.
    /// </summary>
    bool HasCredentials(string profileId)
    {
        var credentials = FetchCredentials(profileId);
        return credentials != null && !credentials.IsNullOrEmpty();
    }
    
    Credentials? FetchCredentials(string profileId);
    void RemoveCredentials(string profileId);

    string? FetchOidcRefreshToken(string id);
    void StoreOidcRefreshToken(string id, string data);
    void RemoveOidcRefreshToken(string id);
    void StoreOnBoardingCookie(string key, string value);
    string? FetchOnBoardingCookie(string key);

    void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
    string? FetchCaCertificate(string hostname, bool useSystemStore);
    void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
    string? FetchNextCaCertificate(string hostname);
    void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);
    bool HasCertificatePinDialogue => false;

    void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
    string? FetchClientCertificate(string distinguishedName);
    void RemoveClientCertificate(string distinguishedName);
    List<SecureCertificate> FetchAuthenticationCertificates();

    List<string> FetchProfileIds();
    void StoreProfile(string id, string data);
    string? LoadProfile(string id);
    void RemoveProfile(string id);
    void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
    IEnumerable<(string, string)> GetAndDeleteProfileConfigurations();

    event Action OnReload;
    void Wipe();
    /// <summary>
    /// The default does nothing, so stores without blob loading silently ignore the call.
    /// </summary>
    void SaveFromBlob(string blob)
    {
    }
}
