// Stand-in for the product's controller, written from the client's callers (ControllerFetcher's authentication
// request, CertificateProvider.CreateSignedData, SamlHandler, OidcHandler): how each identity provider type
// proves the user. Credentials: the configured password. Certificate: signedData (the current UTC time signed with
// SHA-256) from a certificate issued by the stand-in's CA or a configured CA, CN = username. Saml and Oidc: the
// stand-in plays the identity provider too (a sign-in page with the configured users), issuing SAML responses it
// remembers and OIDC id tokens it signs.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace Stubs.Controller;

public sealed partial class ControllerStandIn
{
    private const int ClockSkewSeconds = 300;
    private const string OidcClientId = "evsatix-client";

    /// <summary>Where the browser posts the SAMLResponse: the client listens there.</summary>
    private const string SamlCallbackUrl = "http://localhost:29001/saml";

    private static readonly TimeSpan ExternalLoginLifetime = TimeSpan.FromMinutes(10);

    /// <summary>SAML response ID → login (valid until expiry; reusable, since on-boarding sends it again).</summary>
    private readonly ConcurrentDictionary<string, ExternalLogin> _samlResponses = new();

    private readonly ConcurrentDictionary<string, ExternalLogin> _oidcCodes = new();

    private readonly ConcurrentDictionary<string, ExternalLogin> _oidcRefreshTokens = new();

    private sealed record ExternalLogin(UserConfig User, IdentityProviderConfig Provider, DateTimeOffset Expires,
        string? RedirectUri = null, string? CodeChallenge = null, string? Nonce = null);

    private UserConfig? FindUser(string? username) =>
        username == null ? null : Config.Users.Find(user => user.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

    /// <summary>The provider named by "providerName" and the user its secret proves; else 401 (failureType Login).</summary>
    private (IdentityProviderConfig Provider, UserConfig User) Login(JsonObject request)
    {
        var name = Str(request, "providerName");
        var provider = Config.IdentityProviders.Find(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                       ?? throw LoginFailed($"Unknown identity provider '{name}'.");
        return (provider, VerifyLogin(provider, request, Str(request, "username")));
    }

    private static ErrorReply LoginFailed(string message) =>
        Fail(401, "authentication-failed", message, new JsonObject { ["failureType"] = "Login" });

    private UserConfig VerifyLogin(IdentityProviderConfig provider, JsonObject request, string? username)
    {
        switch (provider.Type)
        {
            case ProviderType.Credentials:
                var user = FindUser(username);
                return user != null && user.Password == Str(request, "password")
                    ? user
                    : throw LoginFailed("Invalid username or password.");

            case ProviderType.Certificate:
                return VerifySignedData(request["signedData"] as JsonObject);

            case ProviderType.Saml:
                return VerifySamlResponse(provider, Str(request, "samlResponse"));

            default:
                return VerifyIdToken(provider, Str(request, "idToken"));
        }
    }

    // ---- Certificate -----------------------------------------------------------------------------------------

    private UserConfig VerifySignedData(JsonObject? signedData)
    {
        try
        {
            var data = Convert.FromBase64String(Str(signedData, "data") ?? throw LoginFailed("signedData is missing."));
            var signature = Convert.FromBase64String(Str(signedData, "signature") ?? "");
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Str(signedData, "certificate") ?? ""));

            var roots = _trustedCas.Append(_ca.Certificate).Concat(_nextCa == null ? [] : [_nextCa.Certificate]);
            if (!CertificateAuthority.Chains(certificate, roots))
            {
                throw LoginFailed("The certificate is not issued by a trusted CA.");
            }

            var signedAt = DateTimeOffset.Parse(Encoding.UTF8.GetString(data), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (Math.Abs((DateTimeOffset.UtcNow - signedAt).TotalSeconds) > ClockSkewSeconds)
            {
                throw LoginFailed("The signed time is too far from now.");
            }

            using var rsa = certificate.GetRSAPublicKey();
            using var ecdsa = rsa == null ? certificate.GetECDsaPublicKey() : null;
            var valid = rsa?.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                        ?? ecdsa?.VerifyData(data, signature, HashAlgorithmName.SHA256) ?? false;
            if (!valid)
            {
                throw LoginFailed("The signature does not match the certificate.");
            }

            var commonName = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return FindUser(commonName) ?? throw LoginFailed($"No user '{commonName}' (the certificate's CN).");
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            throw LoginFailed($"signedData is not valid: {e.Message}");
        }
    }

    // ---- SAML ------------------------------------------------------------------------------------------------

    /// <summary>GET /idp/&lt;name&gt;/saml[?username=&amp;password=]: sign-in page, then a form that posts the
    /// SAMLResponse to the client's callback.</summary>
    private Reply SamlLoginPage(HttpContext context, IdentityProviderConfig provider)
    {
        if (SignInPage(context, provider, out var user) is { } page)
        {
            return page;
        }

        var id = "_" + Guid.NewGuid().ToString("N");
        var issuer = SecurityElement.Escape(IdpUrl(provider));
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var xml =
            $"""<samlp:Response xmlns:samlp="urn:oasis:names:tc:SAML:2.0:protocol" xmlns:saml="urn:oasis:names:tc:SAML:2.0:assertion" ID="{id}" Version="2.0" IssueInstant="{now}" Destination="{SamlCallbackUrl}">""" +
            $"""<saml:Issuer>{issuer}</saml:Issuer><samlp:Status><samlp:StatusCode Value="urn:oasis:names:tc:SAML:2.0:status:Success"/></samlp:Status>""" +
            $"""<saml:Assertion ID="_a{id[1..]}" Version="2.0" IssueInstant="{now}"><saml:Issuer>{issuer}</saml:Issuer>""" +
            $"""<saml:Subject><saml:NameID>{SecurityElement.Escape(user!.Username)}</saml:NameID></saml:Subject></saml:Assertion></samlp:Response>""";
        _samlResponses[id] = new ExternalLogin(user, provider, DateTimeOffset.UtcNow + ExternalLoginLifetime);

        var samlResponse = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        return Reply.Html(
            $"""<!DOCTYPE html><html><body onload="document.forms[0].submit()"><form method="post" action="{SamlCallbackUrl}">""" +
            $"""<input type="hidden" name="SAMLResponse" value="{samlResponse}"><noscript><button>Continue</button></noscript></form></body></html>""");
    }

    private UserConfig VerifySamlResponse(IdentityProviderConfig provider, string? samlResponse)
    {
        try
        {
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new MemoryStream(Convert.FromBase64String(samlResponse ?? "")),
                       new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                document.Load(reader);
            }

            var id = document.DocumentElement?.GetAttribute("ID") ?? "";
            return _samlResponses.TryGetValue(id, out var login) && login.Provider == provider &&
                   login.Expires > DateTimeOffset.UtcNow
                ? login.User
                : throw LoginFailed("The SAML response was not issued by this identity provider, or has expired.");
        }
        catch (Exception e) when (e is FormatException or XmlException)
        {
            throw LoginFailed($"The SAML response is not valid: {e.Message}");
        }
    }

    // ---- OIDC ------------------------------------------------------------------------------------------------

    /// <summary>GET /idp/&lt;name&gt;/oidc/authorize (authorization code flow with PKCE S256).</summary>
    private Reply OidcAuthorize(HttpContext context, IdentityProviderConfig provider)
    {
        var query = context.Request.Query;
        var redirectUri = query["redirect_uri"].ToString();
        if (query["response_type"] != "code" || query["client_id"] != OidcClientId || redirectUri.Length == 0)
        {
            return Reply.Html("<p>Bad authorization request: response_type=code, client_id and redirect_uri are needed.</p>", 400);
        }

        if (SignInPage(context, provider, out var user) is { } page)
        {
            return page;
        }

        var code = RandomToken(24);
        _oidcCodes[code] = new ExternalLogin(user!, provider, DateTimeOffset.UtcNow + ExternalLoginLifetime, redirectUri,
            query["code_challenge"].ToString(), query["nonce"].ToString());
        var separator = redirectUri.Contains('?') ? '&' : '?';
        return Reply.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
    }

    /// <summary>POST /idp/&lt;name&gt;/oidc/token: grant_type authorization_code or refresh_token.</summary>
    private async Task<Reply> OidcTokenAsync(HttpContext context, IdentityProviderConfig provider)
    {
        if (!context.Request.HasFormContentType)
        {
            return OidcError("invalid_request", "Expected application/x-www-form-urlencoded.");
        }

        var form = await context.Request.ReadFormAsync();
        if (form["client_id"] != OidcClientId)
        {
            return OidcError("invalid_client", "Unknown client_id.");
        }

        ExternalLogin? login;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                if (!_oidcCodes.TryRemove(form["code"].ToString(), out login) || login.Provider != provider ||
                    login.Expires < DateTimeOffset.UtcNow || login.RedirectUri != form["redirect_uri"])
                {
                    return OidcError("invalid_grant", "Unknown or expired code, or another redirect_uri.");
                }

                var challenge = Base64Url.EncodeToString(
                    SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
                if (!string.IsNullOrEmpty(login.CodeChallenge) && challenge != login.CodeChallenge)
                {
                    return OidcError("invalid_grant", "code_verifier does not match code_challenge.");
                }

                break;
            case "refresh_token":
                if (!_oidcRefreshTokens.TryGetValue(form["refresh_token"].ToString(), out login) || login.Provider != provider)
                {
                    return OidcError("invalid_grant", "Unknown refresh token.");
                }

                break;
            default:
                return OidcError("unsupported_grant_type", "Only authorization_code and refresh_token.");
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var idToken = new JsonObject
        {
            ["iss"] = IdpUrl(provider),
            ["aud"] = OidcClientId,
            ["sub"] = login.User.Username,
            ["preferred_username"] = login.User.Username,
            ["iat"] = now,
            ["exp"] = now + (long)ExternalLoginLifetime.TotalSeconds
        };
        if (!string.IsNullOrEmpty(login.Nonce))
        {
            idToken["nonce"] = login.Nonce;
        }

        var refreshToken = RandomToken(32);
        _oidcRefreshTokens[refreshToken] = login;
        return Reply.Json(new JsonObject
        {
            ["access_token"] = RandomToken(32),
            ["token_type"] = "Bearer",
            ["expires_in"] = (long)ExternalLoginLifetime.TotalSeconds,
            ["id_token"] = Jwt.Sign(idToken, _tokenKey),
            ["refresh_token"] = refreshToken
        });
    }

    private static Reply OidcError(string error, string description) =>
        Reply.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, 400);

    /// <summary>The base of the identity provider's own pages (SAML, OIDC on its HTTP port) and its issuer name.</summary>
    private string IdpUrl(IdentityProviderConfig provider) =>
        $"{(provider.Type == ProviderType.Oidc ? OidcBaseUrl!.ToString().TrimEnd('/') : Origin)}/idp/{Uri.EscapeDataString(provider.Name)}";

    private UserConfig VerifyIdToken(IdentityProviderConfig provider, string? idToken)
    {
        var payload = Jwt.Verify(idToken, _tokenKey);
        if (payload == null || Str(payload, "iss") != IdpUrl(provider) || Str(payload, "aud") != OidcClientId)
        {
            throw LoginFailed("The id token was not issued by this identity provider, or has expired.");
        }

        return FindUser(Str(payload, "preferred_username")) ?? throw LoginFailed("The id token names no known user.");
    }

    // ---- sign-in page of the SAML and OIDC identity providers ---------------------------------------------

    /// <summary>
    /// Null with the user when the query carries a valid username and password; else the sign-in page (a GET form
    /// back to the same URL that keeps the other query parameters).
    /// </summary>
    private Reply? SignInPage(HttpContext context, IdentityProviderConfig provider, out UserConfig? user)
    {
        var query = context.Request.Query;
        user = FindUser(query["username"].ToString());
        if (user != null && user.Password == query["password"])
        {
            return null;
        }

        var hidden = string.Concat(query.Where(pair => pair.Key is not ("username" or "password")).Select(pair =>
            $"""<input type="hidden" name="{WebUtility.HtmlEncode(pair.Key)}" value="{WebUtility.HtmlEncode(pair.Value.ToString())}">"""));
        var error = query.ContainsKey("username") ? "<p>Invalid username or password.</p>" : "";
        return Reply.Html(
            $"""<!DOCTYPE html><html><head><meta charset="utf-8"><title>Sign in</title></head><body><h1>Sign in to {WebUtility.HtmlEncode(provider.Name)}</h1>{error}""" +
            $"""<form method="get" action="{WebUtility.HtmlEncode(context.Request.Path.Value)}">{hidden}<input name="username" placeholder="username"> """ +
            """<input name="password" type="password" placeholder="password"> <button>Sign in</button></form></body></html>""",
            error.Length == 0 ? 200 : 401);
    }
}
