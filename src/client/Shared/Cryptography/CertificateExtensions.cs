/*
 * Loads certificates and derives identifying strings from them: a SHA-256 hash of the DER bytes as
 * dashed uppercase hex or compact lowercase hex, and the simple subject name.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    public static X509Certificate2 GetAppCertificate(string path)
    {
        try
        {
            return new X509Certificate2(path);
        }
        catch (CryptographicException e)
        {
            Debug.Log.Error("Could not parse the certificate of installer. " + e.Message);
            // Parse failures are logged and turned into null, so callers must check the result.
            return null;
        }
    }
    
    public static string GetSha256Thumbprint(this X509Certificate2 cert)
    {
        var hash = SHA256.HashData(cert.RawData);
        return BitConverter.ToString(hash);
    }
    public static string GetSha256ThumbprintLower(this string base64EncodedDer)
    {
        byte[] der = Convert.FromBase64String(base64EncodedDer);
        // Strips the dashes and lowercases, so "AB-0F-..." becomes "ab0f...", 64 hex characters in
        // all.
        return new X509Certificate2(der).GetSha256Thumbprint().Replace("-", "").ToLower();
    }

    public static string GetSimpleName(this X509Certificate2 cert)
    {
        return cert.GetNameInfo(X509NameType.SimpleName, false);
    }
}
