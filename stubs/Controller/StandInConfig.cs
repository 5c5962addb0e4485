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

    /// <summary>Lifetime of claims and entitlement tokens (the client renews 5 minutes before expiry).</summary>
    public int TokenLifetimeSeconds { get; set; } = 3600;

    /// <summary>Create a second CA served by GET /certificate/ca/next (else that answers 404); `rotate-ca` makes it the CA.</summary>
    public bool NextCa { get; set; }

    /// <summary>
    /// Serve the tunnel end of every gateway (for the Lite client) at its host's port on this machine, with a certificate
    /// of the CA (GatewayTunnelStandIn of stubs/Vpnd). A port 0 becomes the bound port.
    /// </summary>
    public bool GatewayTunnels { get; set; }

    /// <summary>Folder whose files are the device scripts (name = file name without extension); none if null.</summary>
    public string? DeviceScriptsFolder { get; set; }

    /// <summary>Extra trusted CAs (PEM files) for Certificate logins; the stand-in's own CAs are always trusted.</summary>
    public List<string> TrustedCaFiles { get; set; } = new();

    /// <summary>Sent in the authentication response: [{"claimName","command","parameters":{}}].</summary>
    public JsonArray? OnDemandClaims { get; set; }

    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }

    public string? MessageOfTheDay { get; set; }

    /// <summary>Fields merged as they are into every /authorization response (clientSettings, profileSettings, helpUrl, ...).</summary>
    public JsonObject? AuthorizationExtras { get; set; }

    public List<IdentityProviderConfig> IdentityProviders { get; set; } = new();

    public List<UserConfig> Users { get; set; } = new();

    public List<SiteConfig> Sites { get; set; } = new();

    public static StandInConfig Load(string path) =>
        JsonSerializer.Deserialize<StandInConfig>(File.ReadAllText(path), new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        }) ?? new StandInConfig();

    /// <summary>Fills the parts left empty with the built-in defaults.</summary>
    internal StandInConfig WithDefaults()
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

    /// <summary>New devices must be on-boarded (the kind: OnBoardingKind) before the login succeeds.</summary>
    public bool OnBoardingOtp { get; set; }

    /// <summary>What POST /authentication/otp/initialize offers to on-board a device.</summary>
    public OnBoardingKind OnBoardingKind { get; set; } = OnBoardingKind.Secret;

    /// <summary>The answer that a RadiusChallenge expects.</summary>
    public string RadiusAnswer { get; set; } = "123456";

    /// <summary>Seconds a RADIUS challenge stays valid and a push waits for `approve` or `deny`.</summary>
    public int OnBoardingTimeoutSeconds { get; set; } = 60;
}

public enum OnBoardingKind
{
    /// <summary>A TOTP (RFC 6238) key at the user's first initialization, then the codes of that key.</summary>
    Secret,

    /// <summary>A RADIUS challenge (new state each time) answered with RadiusAnswer; a wrong answer ends the state.</summary>
    RadiusChallenge,

    /// <summary>The login waits until the console (or AnswerPush) approves or denies it, or the timeout passes.</summary>
    Push,

    /// <summary>A FIDO2 security key: registered (its public key kept) at the user's first on-boarding, then its signature.</summary>
    Fido2
}

public sealed class UserConfig
{
    public string Username { get; set; } = "user";

    public string Password { get; set; } = "password";

    /// <summary>Sent as passwordWarning {"message","expires"} in the authentication response.</summary>
    public JsonObject? PasswordWarning { get; set; }
}

public sealed class SiteConfig
{
    public string Name { get; set; } = "Default Site";

    public List<GatewayConfig> Gateways { get; set; } = new() { new GatewayConfig() };

    /// <summary>The networks of the site (address/prefix length) that the entitlement token routes.</summary>
    public List<string> Routes { get; set; } = new() { "10.99.0.0/16" };

    /// <summary>[{"id","name","primarySite","policyNames":[],"appShortcuts":[{"name","groupName","description","colorCode","url"}]}].</summary>
    public JsonArray? Entitlements { get; set; }
}

public sealed class GatewayConfig
{
    public string Name { get; set; } = "gateway-1";

    /// <summary>host[:port] (port 443 when absent).</summary>
    public string Host { get; set; } = "127.0.0.1:8444";
}
