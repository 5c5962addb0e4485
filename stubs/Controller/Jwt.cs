// Stand-in for the product's controller, written from the client's callers (TokenParser reads the JWT compact
// form and the payload's jti/exp/...). Tokens are signed with HMAC-SHA256 and a key made at start; also the TOTP
// (RFC 6238) and Base32 helpers of the OTP on-boarding and remedies.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Controller;

internal static class Jwt
{
    public static string Sign(JsonObject payload, byte[] key)
    {
        var signingInput = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8) + "." +
                           Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return signingInput + "." + Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(signingInput)));
    }

    /// <summary>The payload of a token this key signed and that has not expired; null otherwise.</summary>
    public static JsonObject? Verify(string? token, byte[] key)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            var expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2])))
            {
                return null;
            }

            var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
            var exp = payload?["exp"]?.GetValue<long>();
            return exp == null || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : payload;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

internal static class Totp
{
    /// <summary>Accepts the code of the current step and of one step before or after.</summary>
    public static bool Check(byte[] key, string? code)
    {
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return !string.IsNullOrEmpty(code) && new[] { step - 1, step, step + 1 }.Any(s => Code(key, s) == code.Trim());
    }

    /// <summary>The 6-digit code of a key for a 30 s step (HMAC-SHA1).</summary>
    private static string Code(byte[] key, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }

        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>The key as the user's authenticator app takes it (RFC 4648 Base32, no padding).</summary>
    public static string ToBase32(byte[] data)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new StringBuilder();
        for (var bit = 0; bit < data.Length * 8; bit += 5)
        {
            var index = 0;
            for (var i = 0; i < 5; i++)
            {
                var b = bit + i;
                index = (index << 1) | (b < data.Length * 8 ? (data[b / 8] >> (7 - b % 8)) & 1 : 0);
            }

            result.Append(alphabet[index]);
        }

        return result.ToString();
    }
}
