// Stand-in for the VPN driver service ("vpnd") and the gateways' control channel, written from the client's callers
// (ControlChannelClient, AuthTokenContract, TokenParser): the checks a gateway can make of the tokens of "login" and
// "update-tokens" without the controller's keys. Signatures are NOT verified; revocation is not known here.
using System.Buffers.Text;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vpnd;

/// <summary>JSON-RPC error codes of the gateway, as ControlChannelClient maps them (implicit enum values).</summary>
public enum GatewayErrorCode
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

public static class GatewayTokenCheck
{
    /// <summary>
    /// Checks the params of "login" (all of claimsToken and entitlementToken required) or "update-tokens" (only the
    /// tokens given): each a JWT in compact form (payload optionally DEFLATE as the header's "zip" says) with an
    /// "exp" in the future; the entitlement token's "site" (name or id) is this site; the untrusted (device) claims
    /// token, when given, parses. Returns null when the tokens pass, else the error code to answer.
    /// </summary>
    public static GatewayErrorCode? Check(JsonNode? parameters, string siteId, bool login)
    {
        if (parameters is not JsonObject tokens)
        {
            return GatewayErrorCode.InvalidMessage;
        }

        var claims = Text(tokens["claimsToken"]);
        if (login || claims != null)
        {
            var payload = Payload(claims);
            if (payload == null || Exp(payload) is not { } exp)
            {
                return GatewayErrorCode.ClaimsTokenInvalid;
            }
            if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return GatewayErrorCode.ClaimsTokenExpired;
            }
        }

        var entitlement = Text(tokens["entitlementToken"]);
        if (login || entitlement != null)
        {
            var payload = Payload(entitlement);
            if (payload == null || Exp(payload) is not { } exp)
            {
                return GatewayErrorCode.EntitlementTokenInvalid;
            }
            if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return GatewayErrorCode.EntitlementTokenExpired;
            }
            if (payload["site"] is not JsonObject site || (Text(site["name"]) != siteId && Text(site["id"]) != siteId))
            {
                return GatewayErrorCode.EntitlementTokenInvalid;
            }
        }

        var untrusted = Text(tokens["untrustedClaimsToken"]);
        if (untrusted != null && Payload(untrusted) == null)
        {
            return GatewayErrorCode.UntrustedClaimsTokenInvalid;
        }

        return null;
    }

    /// <summary>The payload of a compact JWT, or null when it is not one.</summary>
    public static JsonObject? Payload(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            var header = JsonNode.Parse(Base64Url.DecodeFromChars(parts[0])) as JsonObject;
            var payload = Base64Url.DecodeFromChars(parts[1]);
            switch (Text(header?["zip"]))
            {
                case null:
                    break;
                case "DEF":
                    using (var deflate = new DeflateStream(new MemoryStream(payload), CompressionMode.Decompress))
                    using (var inflated = new MemoryStream())
                    {
                        deflate.CopyTo(inflated);
                        payload = inflated.ToArray();
                    }
                    break;
                default:
                    return null;
            }

            return header == null ? null : JsonNode.Parse(payload) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidDataException)
        {
            return null;
        }
    }

    private static long? Exp(JsonObject payload) =>
        payload["exp"] is JsonValue value && value.TryGetValue<long>(out var exp) ? exp : null;

    internal static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
