using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Resources;
using Shared.Client.Spa;

namespace Shared.Client.Url;

/// <summary>
/// Reads profile links: <c>https://host[:port]</c>, or <c>&lt;scheme&gt;://host[:port]/&lt;base64url of JSON&gt;</c>
/// with the JSON <c>{"profileName","identityProviderName","caFingerprint","nextCaFingerprint","spa":{"name","key","mode"}}</c>.
/// </summary>
public static class UrlFormatter
{
    /// <summary>Identity provider of a link that names none.</summary>
    public const string DefaultIdentityProviderName = "local";

    /// <summary>
    /// Validates a profile link and returns the controller URL (<c>https://host[:port]</c>, <c>http://</c> when the link
    /// says http).
    /// </summary>
    /// <exception cref="UrlException">The link is invalid, unsupported or belongs to a collective that configures its
    /// profiles itself.</exception>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string> profilesControlledByAdminCollectives,
        out ProfileUrlConfig urlConfig)
    {
        var link = url?.Trim();
        if (string.IsNullOrEmpty(link) || !Uri.TryCreate(link, UriKind.Absolute, out var uri) ||
            string.IsNullOrEmpty(uri.Host))
        {
            throw new UrlException($"Invalid controller URL '{LogPackageHandler.TruncateProfileLink(link ?? "")}'.",
                DisplayMessages.InvalidControllerUrl);
        }

        var isHttp = uri.Scheme == Uri.UriSchemeHttp;
        var payload = uri.AbsolutePath.Trim('/');

        if (payload.Length == 0)
        {
            if (!isHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new UrlException($"Profile link with scheme '{uri.Scheme}' carries no profile.",
                    DisplayMessages.UnsupportedUrl);
            }

            urlConfig = new ProfileUrlConfig();
        }
        else
        {
            urlConfig = ParsePayload(payload, uri);
        }

        var caFingerprint = urlConfig.CaFingerprint;
        if (caFingerprint != null && profilesControlledByAdminCollectives.Any(collective =>
                caFingerprint.Equals(collective, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UrlException($"The profiles of the collective of '{uri.Host}' are configured by its administrator.",
                DisplayMessages.ProfilesControlledByAdmin);
        }

        return new UriBuilder(isHttp ? Uri.UriSchemeHttp : Uri.UriSchemeHttps, uri.Host,
            uri.IsDefaultPort ? -1 : uri.Port).Uri;
    }

    private static ProfileUrlConfig ParsePayload(string payload, Uri uri)
    {
        try
        {
            var json = JsonNode.Parse(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(payload)));
            var spa = json?["spa"];
            var spaKey = spa?["key"]?.GetValue<string>();

            return new ProfileUrlConfig
            {
                ProfileName = NullIfEmpty(json?["profileName"]?.GetValue<string>()),
                IdentityProviderName = NullIfEmpty(json?["identityProviderName"]?.GetValue<string>())
                                       ?? DefaultIdentityProviderName,
                CaFingerprint = NullIfEmpty(json?["caFingerprint"]?.GetValue<string>())?.ToLowerInvariant(),
                NextCaFingerprint = NullIfEmpty(json?["nextCaFingerprint"]?.GetValue<string>())?.ToLowerInvariant(),
                Spa = string.IsNullOrEmpty(spaKey)
                    ? null
                    : new SpaConfig { Name = spa?["name"]?.GetValue<string>(), Key = spaKey }
            };
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            throw new UrlException($"Unsupported profile link for '{uri.Host}': {e.Message}",
                DisplayMessages.UnsupportedUrl);
        }
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
