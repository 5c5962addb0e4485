using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Reads the tokens of the controller (JWT compact form, payload optionally DEFLATE-compressed as announced by the
    /// "zip" header) and builds the unsigned device claims token. Signatures are not verified here: the gateways do.
    /// </summary>
    public static class TokenParser
    {
        private const string UnsignedHeader = "{\"alg\":\"none\"}";

        public static ClaimsToken ParseClaimsToken(string token)
        {
            try
            {
                var payload = ReadPayload(token);
                var info = new ClaimsTokenInfo
                {
                    TokenId = GetString(payload, "jti"),
                    Username = GetString(payload, "username"),
                    DistinguishedName = GetString(payload, "distinguishedName"),
                    ExpirationTime = GetExpirationTime(payload)
                };

                return new ClaimsToken(token, info);
            }
            catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or
                                          KeyNotFoundException or InvalidDataException or ArgumentException)
            {
                throw new InvalidClaimsTokenException($"Could not parse the claims token: {e.Message}");
            }
        }

        public static EntitlementToken ParseEntitlementToken(string token)
        {
            try
            {
                var payload = ReadPayload(token);
                var tokenInfo = new EntitlementTokenInfo
                {
                    TokenId = GetString(payload, "jti"),
                    ExpirationTime = GetExpirationTime(payload),
                    AllocatedIpv4 = GetString(payload, "allocatedIpv4"),
                    AllocatedIpv6 = GetString(payload, "allocatedIpv6")
                };

                var siteInfo = payload.GetProperty("site").Deserialize<EntitlementSiteInfo>()
                               ?? throw new FormatException("The entitlement token has no site.");

                var entitlements = payload.TryGetProperty("entitlements", out var entitlementsElement)
                    ? entitlementsElement.Deserialize<List<Entitlement>>()
                    : null;

                return new EntitlementToken(token, tokenInfo, siteInfo,
                    new SiteEntitlements(siteInfo.Name, entitlements ?? new List<Entitlement>()));
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or
                                          InvalidDataException or ArgumentException)
            {
                throw new FormatException($"Could not parse the entitlement token: {e.Message}", e);
            }
        }

        public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
        {
            var header = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(UnsignedHeader));
            var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Plain));
            return header + "." + payload + ".";
        }

        private static JsonElement ReadPayload(string token)
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("The token is not in the JWT compact form.");
            }

            var zip = Zip.None;
            using (var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0])))
            {
                if (header.RootElement.TryGetProperty("zip", out var zipElement) &&
                    !Enum.TryParse(zipElement.GetString(), out zip))
                {
                    throw new FormatException($"Unsupported token compression '{zipElement}'.");
                }
            }

            var payload = Base64Url.DecodeFromChars(parts[1]);
            if (zip == Zip.DEF)
            {
                payload = Inflate(payload);
            }

            using var document = JsonDocument.Parse(payload);
            return document.RootElement.Clone();
        }

        private static byte[] Inflate(byte[] compressed)
        {
            using var input = new MemoryStream(compressed);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }

        private static string? GetString(JsonElement payload, string name)
        {
            return payload.TryGetProperty(name, out var element) && element.ValueKind != JsonValueKind.Null
                ? element.GetString()
                : null;
        }

        private static DateTime GetExpirationTime(JsonElement payload)
        {
            return DateTimeOffset.FromUnixTimeSeconds(payload.GetProperty("exp").GetInt64()).LocalDateTime;
        }
    }
}
