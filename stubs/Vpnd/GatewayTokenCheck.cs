// Stand-in for the VPN driver service ("vpnd") and the gateways' control channel, written from the client's callers
// (ControlChannelClient, AuthTokenContract, TokenParser): the checks a gateway can make of the tokens of "login" and
// "update-tokens" without the controller's keys. Signatures are NOT verified; revocation is not known here.
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vpnd;

/// <summary>JSON-RPC error codes of the gateway, as ControlChannelClient maps them (implicit enum values).</summary>
internal enum GatewayErrorCode
{
    NoSession,
    ServerError,
    InvalidMessage,
    ClaimsTokenInvalid,
    EntitlementTokenInvalid,
    ClaimsTokenExpired,
    EntitlementTokenExpired,
    EntitlementTokenRevoked,
    ClaimsTokenRevoked,
    UntrustedClaimsTokenInvalid
}

internal static class GatewayTokenCheck
{
    /// <summary>
    /// Checks the params of "login" (all of claimsToken and entitlementToken required) or "update-tokens" (only the
    /// tokens given): each a JWT in compact form with an "exp" in the future; the entitlement token's "site" (name or
    /// id) is this site; the untrusted (device) claims token, when given, parses. Returns null when the tokens pass,
    /// else the error code to answer.
    /// </summary>
    public static GatewayErrorCode? Check(JsonNode? parameters, string siteId, bool login)
    {
        if (parameters is not JsonObject tokens)
        {
            return GatewayErrorCode.InvalidMessage;
        }

        var claims = Text(tokens["claimsToken"]);
        if ((login || claims != null) &&
            CheckToken(claims, GatewayErrorCode.ClaimsTokenInvalid, GatewayErrorCode.ClaimsTokenExpired, out _) is { } claimsError)
        {
            return claimsError;
        }

        var entitlement = Text(tokens["entitlementToken"]);
        if (login || entitlement != null)
        {
            if (CheckToken(entitlement, GatewayErrorCode.EntitlementTokenInvalid, GatewayErrorCode.EntitlementTokenExpired,
                    out var payload) is { } entitlementError)
            {
                return entitlementError;
            }
            if (payload!["site"] is not JsonObject site || (Text(site["name"]) != siteId && Text(site["id"]) != siteId))
            {
                return GatewayErrorCode.EntitlementTokenInvalid;
            }
        }

        var untrusted = Text(tokens["untrustedClaimsToken"]);
        return untrusted != null && Payload(untrusted) == null ? GatewayErrorCode.UntrustedClaimsTokenInvalid : null;
    }

    /// <summary>Null when the token is a JWT whose "exp" is in the future (its payload out), else the code to answer.</summary>
    private static GatewayErrorCode? CheckToken(string? token, GatewayErrorCode invalid, GatewayErrorCode expired, out JsonObject? payload)
    {
        payload = Payload(token);
        if (payload?["exp"] is not JsonValue value || !value.TryGetValue<long>(out var exp))
        {
            return invalid;
        }

        return exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? expired : null;
    }

    /// <summary>The payload of a compact JWT, or null when it is not one.</summary>
    internal static JsonObject? Payload(string? token)
    {
        var parts = token?.Split('.');
        try
        {
            return parts is { Length: 3 } && JsonNode.Parse(Base64Url.DecodeFromChars(parts[0])) is JsonObject
                ? JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    internal static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
