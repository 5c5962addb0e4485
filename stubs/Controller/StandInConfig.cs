// Stand-in for the product's controller, written from the client's callers (ControllerFetcher, TokenParser,
// UrlFormatter, the identity providers): its configuration. A JSON file (camelCase, comments allowed); every
// part may be left out and then takes the built-in default (one Credentials provider "local", one user, one
// site with one gateway).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Stubs.Controller;

public sealed class StandInConfig
{
    /// <summary>Name given to the profile in the printed profile link.</summary>
    public string ProfileName { get; set; } = "Stand-in controller";

    /// <summary>Lifetime of claims tokens (the client renews 5 minutes before expiry).</summary>
    public int TokenLifetimeSeconds { get; set; } = 3600;

    /// <summary>Lifetime of entitlement tokens; 0 = as the claims tokens.</summary>
    public int EntitlementTokenLifetimeSeconds { get; set; }

    /// <summary>Validity of signed VPN client certificates.</summary>
    public int CertificateLifetimeDays { get; set; } = 30;

    /// <summary>Create a second CA served by GET /certificate/ca/next (else that answers 404).</summary>
    public bool NextCa { get; set; }

    /// <summary>Write entitlement tokens with the JWT header "zip":"DEF" (DEFLATE payload).</summary>
    public bool CompressEntitlementTokens { get; set; }

    /// <summary>Controller API versions accepted in "Accept: application/vnd.evsatix.peer-v&lt;N&gt;+json".</summary>
    public int MinApiVersion { get; set; } = 1;

    public int MaxApiVersion { get; set; } = 1;

    /// <summary>Folder whose files are the device scripts (name = file name without extension); none if null.</summary>
    public string? DeviceScriptsFolder { get; set; }

    /// <summary>Folder for uploaded logs; default: a folder under the temp directory.</summary>
    public string? LogsFolder { get; set; }

    /// <summary>Extra trusted CAs (PEM files) for Certificate logins; the stand-in's own CAs are always trusted.</summary>
    public List<string> TrustedCaFiles { get; set; } = new();

    /// <summary>Sent in the authentication response: [{"claimName","command","parameters":{}}].</summary>
    public JsonArray? OnDemandClaims { get; set; }

    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }

    public string? MessageOfTheDay { get; set; }

    /// <summary>Fields merged as they are into every /authorization response (clientSettings, helpUrl, ...).</summary>
    public JsonObject? AuthorizationExtras { get; set; }

    public List<IdentityProviderConfig> IdentityProviders { get; set; } = new();

    public List<UserConfig> Users { get; set; } = new();

    public List<SiteConfig> Sites { get; set; } = new();

    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static StandInConfig Load(string path) =>
        (JsonSerializer.Deserialize<StandInConfig>(File.ReadAllText(path), JsonOptions)
         ?? new StandInConfig()).WithDefaults();

    /// <summary>Fills the parts left empty with the built-in defaults.</summary>
    public StandInConfig WithDefaults()
    {
        if (IdentityProviders.Count == 0)
        {
            IdentityProviders.Add(new IdentityProviderConfig());
        }

        if (Users.Count == 0)
        {
            Users.Add(new UserConfig());
        }

        if (Sites.Count == 0)
        {
            Sites.Add(new SiteConfig());
        }

        return this;
    }
}

public enum ProviderType
{
    Credentials,
    Certificate,
    Saml,
    Oidc
}

public sealed class IdentityProviderConfig
{
    /// <summary>The client's default provider name (UrlFormatter.DefaultIdentityProviderName) is "local".</summary>
    public string Name { get; set; } = "local";

    public ProviderType Type { get; set; } = ProviderType.Credentials;

    /// <summary>Default: derived from the name, so it stays the same across runs.</summary>
    public Guid? Id { get; set; }

    public string? DisplayName { get; set; }

    /// <summary>New devices must be on-boarded with a TOTP (RFC 6238) before the login succeeds.</summary>
    public bool OnBoardingOtp { get; set; }

    /// <summary>Oidc: client id the client must send.</summary>
    public string ClientId { get; set; } = "evsatix-client";

    public string? Scope { get; set; } = "openid profile";

    /// <summary>Saml: where the browser posts the SAMLResponse (the client listens there).</summary>
    public string SamlCallbackUrl { get; set; } = "http://localhost:29001/saml";

    /// <summary>Certificate: [{"type":"Issuer"|"Subject","value"}].</summary>
    public JsonArray? CertificatePriorities { get; set; }
}

public sealed class UserConfig
{
    public string Username { get; set; } = "user";

    public string Password { get; set; } = "password";

    /// <summary>Default: "CN=&lt;username&gt;,OU=&lt;provider name&gt;".</summary>
    public string? DistinguishedName { get; set; }

    /// <summary>Base32 TOTP secret; null = the user gets one at the first OTP initialization.</summary>
    public string? OtpSecret { get; set; }

    /// <summary>Names of the sites the user is entitled to; null = all sites.</summary>
    public List<string>? Sites { get; set; }

    public string? AllocatedIpv4 { get; set; }

    public string? AllocatedIpv6 { get; set; }

    /// <summary>Extra claims written into the claims token under "claims".</summary>
    public JsonObject? Claims { get; set; }

    /// <summary>Sent as passwordWarning {"message","expires"} in the authentication response.</summary>
    public JsonObject? PasswordWarning { get; set; }
}

public sealed class SiteConfig
{
    /// <summary>Default: derived from the name.</summary>
    public string? Id { get; set; }

    public string Name { get; set; } = "Default Site";

    public string? Description { get; set; }

    public string? SpaKey { get; set; }

    public string? SpaKeyName { get; set; }

    public List<string>? Routes { get; set; } = new() { "10.99.0.0/16" };

    public List<string>? ExcludedRoutes { get; set; }

    public List<GatewayConfig> Gateways { get; set; } = new() { new GatewayConfig() };

    /// <summary>[{"name","host"}].</summary>
    public JsonArray? ConnectionBrokers { get; set; }

    public bool EntitlementBasedRouting { get; set; }

    /// <summary>Version of the gateway control channel API.</summary>
    public int ApiVersion { get; set; } = 1;

    /// <summary>Allocated IPv4 of the n-th user (from 0) is this prefix + (n + 10), unless the user sets one.</summary>
    public string Ipv4Prefix { get; set; } = "100.64.0.";

    /// <summary>[{"id","name","primarySite","policyNames":[],"appShortcuts":[{"name","groupName","description","colorCode","url"}]}].</summary>
    public JsonArray? Entitlements { get; set; }
}

public sealed class GatewayConfig
{
    public string Name { get; set; } = "gateway-1";

    /// <summary>host[:port] (port 443 when absent).</summary>
    public string Host { get; set; } = "127.0.0.1:8444";

    /// <summary>Tls, Dtls or Quic (written into the token as 0, 1, 2).</summary>
    public VpnProtocol VpnProtocol { get; set; } = VpnProtocol.Tls;

    public int Weight { get; set; } = 100;
}

public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}
