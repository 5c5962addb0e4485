// Stand-in for the product's controller, written from the client's callers: the REST endpoints that
// ControllerFetcher calls, the claims and entitlement tokens and the sessions.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Stubs.Controller;

public sealed partial class ControllerStandIn
{
    /// <summary>Session id → session. A claims token names its session ("sid"); logout forgets it.</summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    /// <summary>On-boarding cookie → (lower-case username, device id).</summary>
    private readonly ConcurrentDictionary<string, (string User, string DeviceId)> _onBoardingCookies = new();

    /// <summary>Lower-case username → TOTP key given at the user's first OTP initialization.</summary>
    private readonly ConcurrentDictionary<string, byte[]> _otpKeys = new();

    private sealed class Session(UserConfig user, IdentityProviderConfig provider)
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public UserConfig User { get; } = user;
        public IdentityProviderConfig Provider { get; } = provider;
        public List<string> ClaimSuffixes { get; } = new();
    }

    // ---- certificates ----------------------------------------------------------------------------------------

    private Reply GetCa() => Reply.Json(new JsonObject { ["certificate"] = _ca.Base64Der });

    private Reply GetNextCa(HttpContext context)
    {
        RequireSession(context);
        return _nextCa == null
            ? Error(404, "no-next-ca", "No next CA is configured.")
            : Reply.Json(new JsonObject { ["certificate"] = _nextCa.Base64Der });
    }

    private async Task<Reply> SignCertificateAsync(HttpContext context)
    {
        var session = RequireSession(context);
        var publicKey = Str(await ReadJsonAsync(context), "publicKey");
        if (string.IsNullOrEmpty(publicKey))
        {
            return Error(422, "invalid-public-key", "publicKey is missing.");
        }

        try
        {
            var certificate = _ca.SignPublicKey(publicKey, DistinguishedName(session));
            return Reply.Json(new JsonObject { ["certificate"] = certificate });
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or FormatException)
        {
            return Error(422, "invalid-public-key", $"publicKey is not a PEM SubjectPublicKeyInfo: {e.Message}");
        }
    }

    // ---- identity providers and authentication ---------------------------------------------------------------

    private Reply GetIdentityProviders()
    {
        var data = new JsonArray();
        foreach (var provider in Config.IdentityProviders)
        {
            var item = new JsonObject
            {
                ["id"] = NameGuid("idp:" + provider.Name),
                ["name"] = provider.Name,
                ["displayName"] = provider.Name,
                ["type"] = provider.Type.ToString()
            };
            switch (provider.Type)
            {
                case ProviderType.Saml:
                    item["redirectUrl"] = IdpUrl(provider) + "/saml";
                    break;
                case ProviderType.Oidc:
                    item["authUrl"] = IdpUrl(provider) + "/oidc/authorize";
                    item["tokenUrl"] = IdpUrl(provider) + "/oidc/token";
                    item["clientId"] = OidcClientId;
                    item["scope"] = "openid profile";
                    break;
                case ProviderType.Certificate:
                    item["certificatePriorities"] = new JsonArray();
                    break;
            }

            data.Add(item);
        }

        return Reply.Json(new JsonObject { ["data"] = data });
    }

    private async Task<Reply> AuthenticateAsync(HttpContext context)
    {
        var request = await ReadJsonAsync(context);
        if (Str(request, "samlResponse") == null && Config.IdentityProviders.Find(p => p.Type == ProviderType.Saml &&
                p.Name.Equals(Str(request, "providerName"), StringComparison.OrdinalIgnoreCase)) is { } saml)
        {
            return new Reply(303, [], null, IdpUrl(saml) + "/saml"); // no SAML response yet: to the identity provider
        }

        var (provider, user) = Login(request);
        var deviceId = Str(request, "deviceId") ?? "";
        var cookie = Str(request, "onBoardingCookie");
        if (provider.OnBoardingOtp && !(cookie != null && _onBoardingCookies.TryGetValue(cookie, out var owner) &&
                                        owner == (user.Username.ToLowerInvariant(), deviceId)))
        {
            throw Fail(412, "otp-required", "This device must be on-boarded with a one-time password.", new JsonObject
            {
                ["otpRequired"] = true,
                ["otpMessage"] = provider.OnBoardingKind switch
                {
                    OnBoardingKind.RadiusChallenge => "%RADIUS_MESSAGE%", // the client puts the challenge's message there
                    OnBoardingKind.Push => "Approve the sign-in on your device.",
                    OnBoardingKind.Fido2 => "Use your security key.",
                    _ => "Enter the code of your authenticator app."
                },
                ["username"] = user.Username
            });
        }

        return Reply.Json(StartSession(user, provider, null));
    }

    private async Task<Reply> InitializeOnBoardingOtpAsync(HttpContext context)
    {
        var (provider, user) = Login(await ReadJsonAsync(context));
        return Reply.Json(provider.OnBoardingKind switch
        {
            OnBoardingKind.RadiusChallenge => CreateRadiusChallenge(provider, user),
            OnBoardingKind.Push => new JsonObject
            {
                ["type"] = "Push", ["sendPassword"] = false, ["timeout"] = provider.OnBoardingTimeoutSeconds
            },
            OnBoardingKind.Fido2 => CreateFido2Challenge(context, user),
            _ => InitializeOtp(user)
        });
    }

    private async Task<Reply> OnBoardWithOtpAsync(HttpContext context)
    {
        var request = await ReadJsonAsync(context);
        var (provider, user) = Login(request);
        switch (provider.OnBoardingKind)
        {
            case OnBoardingKind.RadiusChallenge:
                CheckRadiusAnswer(provider, user, Str(request, "state"), Str(request, "otp"));
                break;
            case OnBoardingKind.Push:
                await WaitForPushAsync(provider, user, context.RequestAborted);
                break;
            case OnBoardingKind.Fido2:
                CheckFido2(user, Str(request, "otp"));
                break;
            default:
                CheckOtp(user, Str(request, "otp"));
                break;
        }

        var cookie = RandomToken(32);
        _onBoardingCookies[cookie] = (user.Username.ToLowerInvariant(), Str(request, "deviceId") ?? "");
        return Reply.Json(StartSession(user, provider, cookie));
    }

    private Reply Refresh(HttpContext context)
    {
        var session = RequireSession(context);
        return Reply.Json(new JsonObject { ["claimsToken"] = CreateClaimsToken(session) });
    }

    private JsonObject StartSession(UserConfig user, IdentityProviderConfig provider, string? cookie)
    {
        var session = new Session(user, provider);
        _sessions[session.Id] = session;
        return new JsonObject
        {
            ["claimsToken"] = CreateClaimsToken(session),
            ["onBoardingCookie"] = cookie,
            ["passwordWarning"] = user.PasswordWarning?.DeepClone(),
            ["onDemandClaims"] = Config.OnDemandClaims?.DeepClone() ?? new JsonArray(),
            ["deviceScripts"] = new JsonArray(DeviceScripts().Select(file => (JsonNode)new JsonObject
            {
                ["name"] = Path.GetFileNameWithoutExtension(file),
                ["filename"] = Path.GetFileName(file),
                ["checksumSha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))
            }).ToArray()),
            ["inactivityTimeoutMinutes"] = Config.InactivityTimeoutMinutes,
            ["networkInactivityTimeoutEnabled"] = Config.NetworkInactivityTimeoutEnabled
        };
    }

    // ---- OTP (on-boarding and remedies) ----------------------------------------------------------------------

    private JsonObject InitializeOtp(UserConfig user)
    {
        var key = RandomNumberGenerator.GetBytes(20);
        if (!_otpKeys.TryAdd(user.Username.ToLowerInvariant(), key))
        {
            return new JsonObject { ["type"] = "AlreadySeeded", ["inputType"] = "Numeric" };
        }

        var secret = Totp.ToBase32(key);
        return new JsonObject
        {
            ["type"] = "Secret",
            ["secret"] = secret,
            ["barcode"] = null,
            ["otpAuthUrl"] = $"otpauth://totp/{Uri.EscapeDataString(Config.ProfileName)}:{Uri.EscapeDataString(user.Username)}" +
                             $"?secret={secret}&issuer={Uri.EscapeDataString(Config.ProfileName)}",
            ["inputType"] = "Numeric"
        };
    }

    private void CheckOtp(UserConfig user, string? otp)
    {
        var key = _otpKeys.GetValueOrDefault(user.Username.ToLowerInvariant())
                  ?? throw Fail(401, "otp-not-initialized", "No OTP secret for this user; initialize the OTP first.");
        if (!Totp.Check(key, otp))
        {
            throw Fail(401, "invalid-otp", "Invalid one-time password.");
        }
    }

    private Reply InitializeRemedyOtp(HttpContext context)
    {
        var session = RequireSession(context);
        return Reply.Json(session.Provider.OnBoardingKind == OnBoardingKind.Fido2
            ? CreateFido2Challenge(context, session.User)
            : InitializeOtp(session.User));
    }

    private async Task<Reply> RemedyOtpAsync(HttpContext context)
    {
        var session = RequireSession(context);
        var request = await ReadJsonAsync(context);
        if (session.Provider.OnBoardingKind == OnBoardingKind.Fido2)
        {
            CheckFido2(session.User, Str(request, "otp"));
        }
        else
        {
            CheckOtp(session.User, Str(request, "otp"));
        }
        return AddClaimSuffix(session, Str(request, "claimSuffix"));
    }

    private async Task<Reply> RemedyPasswordAsync(HttpContext context)
    {
        var session = RequireSession(context);
        var request = await ReadJsonAsync(context);
        UserConfig user;
        try
        {
            user = VerifyLogin(session.Provider, request, session.User.Username);
        }
        catch (ErrorReply)
        {
            throw Fail(401, "invalid-password", "The password (or sign-in) was not accepted.");
        }

        if (!ReferenceEquals(user, session.User))
        {
            throw Fail(401, "invalid-password", "Signed in as another user.");
        }

        return AddClaimSuffix(session, Str(request, "claimSuffix"));
    }

    /// <summary>The remedy is done: the session's claims tokens carry the suffix from now on.</summary>
    private Reply AddClaimSuffix(Session session, string? claimSuffix)
    {
        if (!string.IsNullOrEmpty(claimSuffix))
        {
            lock (session.ClaimSuffixes)
            {
                if (!session.ClaimSuffixes.Contains(claimSuffix))
                {
                    session.ClaimSuffixes.Add(claimSuffix);
                }
            }
        }

        return Reply.Json(new JsonObject { ["claimsToken"] = CreateClaimsToken(session) });
    }

    // ---- authorization ---------------------------------------------------------------------------------------

    private Reply Authorize(HttpContext context)
    {
        var session = RequireSession(context);
        return Reply.Json(Merge(new JsonObject
        {
            ["entitlementTokens"] = new JsonArray(Config.Sites.Select(site => (JsonNode)CreateEntitlementToken(session, site)).ToArray()),
            ["claimsToken"] = null,
            ["messageOfTheDay"] = Config.MessageOfTheDay,
            ["ringfenceRules"] = new JsonArray()
        }, Config.AuthorizationExtras));
    }

    // ---- device scripts, logs, logout ------------------------------------------------------------------------

    private IEnumerable<string> DeviceScripts() =>
        Config.DeviceScriptsFolder != null && Directory.Exists(Config.DeviceScriptsFolder)
            ? Directory.GetFiles(Config.DeviceScriptsFolder).Order()
            : [];

    private async Task<Reply> DownloadScriptsAsync(HttpContext context)
    {
        RequireSession(context);
        var names = ((await ReadJsonAsync(context))["names"] as JsonArray)?.Select(name => name?.ToString()).ToHashSet()
                    ?? new HashSet<string?>();
        var files = new JsonArray();
        foreach (var file in DeviceScripts().Where(file => names.Contains(Path.GetFileNameWithoutExtension(file))))
        {
            files.Add(new JsonObject
            {
                ["name"] = Path.GetFileNameWithoutExtension(file),
                ["filename"] = Path.GetFileName(file),
                ["file"] = Convert.ToBase64String(File.ReadAllBytes(file))
            });
        }

        return Reply.Json(files);
    }

    private async Task<Reply> UploadLogsAsync(HttpContext context)
    {
        var session = RequireSession(context);
        if (!context.Request.HasFormContentType)
        {
            return Error(400, "bad-request", "Expected multipart/form-data with a part 'file'.");
        }

        var form = await context.Request.ReadFormAsync();
        var file = form.Files["file"] ?? throw Fail(400, "bad-request", "The part 'file' is missing.");
        Directory.CreateDirectory(LogsFolder);
        var name = string.Join("_", new[]
        {
            DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff"), session.User.Username,
            context.Request.Query["id"].ToString(), context.Request.Query["hostname"].ToString(), file.FileName
        }.Select(part => string.Concat(part.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' ? c : '-'))));
        await using (var output = File.Create(Path.Combine(LogsFolder, name)))
        {
            await file.CopyToAsync(output);
        }

        _log?.Invoke($"logs saved to {Path.Combine(LogsFolder, name)}");
        return Reply.Empty();
    }

    private Reply Logout(HttpContext context)
    {
        _sessions.TryRemove(RequireSession(context).Id, out _);
        return Reply.Empty();
    }

    // ---- tokens ----------------------------------------------------------------------------------------------

    /// <summary>The session of the request's "Authorization: Bearer &lt;claims token&gt;"; else 401.</summary>
    private Session RequireSession(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            throw Fail(401, "claims-token-missing", "No claims token (Authorization: Bearer) was given.");
        }

        var payload = Jwt.Verify(header["Bearer ".Length..].Trim(), _tokenKey)
                      ?? throw Fail(401, "claims-token-invalid", "The claims token is invalid or expired.");
        return Str(payload, "sid") is { } sid && _sessions.TryGetValue(sid, out var session)
            ? session
            : throw Fail(401, "claims-token-unknown", "The claims token belongs to no session (logged out?).");
    }

    private static string DistinguishedName(Session session) => $"CN={session.User.Username},OU={session.Provider.Name}";

    private string CreateClaimsToken(Session session)
    {
        lock (session.ClaimSuffixes)
        {
            return SignToken(session, new JsonObject
            {
                ["claimSuffixes"] = new JsonArray(session.ClaimSuffixes.Select(suffix => (JsonNode)suffix).ToArray())
            });
        }
    }

    private string CreateEntitlementToken(Session session, SiteConfig site) => SignToken(session, new JsonObject
    {
        ["allocatedIpv4"] = $"100.64.0.{Config.Users.IndexOf(session.User) + 10}",
        ["site"] = new JsonObject
        {
            ["id"] = NameGuid("site:" + site.Name).ToString(),
            ["name"] = site.Name,
            ["routes"] = new JsonArray(site.Routes.Select(route => (JsonNode)route).ToArray()),
            ["gateways"] = new JsonArray(site.Gateways.Select(gateway => (JsonNode)new JsonObject
            {
                ["name"] = gateway.Name,
                ["host"] = gateway.Host,
                ["weight"] = 100
            }).ToArray()),
            ["apiVersion"] = 1
        },
        ["entitlements"] = site.Entitlements?.DeepClone() ?? new JsonArray(new JsonObject
        {
            ["id"] = NameGuid("entitlement:" + site.Name).ToString(),
            ["name"] = $"{site.Name} access",
            ["primarySite"] = site.Name,
            ["policyNames"] = new JsonArray("Stand-in policy"),
            ["appShortcuts"] = new JsonArray()
        })
    });

    /// <summary>A token of the session, valid for TokenLifetimeSeconds, with <paramref name="fields"/> added.</summary>
    private string SignToken(Session session, JsonObject fields)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Jwt.Sign(Merge(new JsonObject
        {
            ["jti"] = Guid.NewGuid().ToString(),
            ["iss"] = BaseUrl.ToString(),
            ["iat"] = now,
            ["exp"] = now + Config.TokenLifetimeSeconds,
            ["sid"] = session.Id,
            ["username"] = session.User.Username,
            ["distinguishedName"] = DistinguishedName(session)
        }, fields), _tokenKey);
    }

    /// <summary>A GUID that stays the same for the same name across runs.</summary>
    private static Guid NameGuid(string name) => new(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(name)));
}
