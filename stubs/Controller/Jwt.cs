// Stand-in for the product's controller, written from the client's callers (TokenParser reads the JWT compact
// form, an optional "zip":"DEF" header and the payload's jti/exp/...). Tokens are signed with HMAC-SHA256 and a
// key made at start; also the TOTP (RFC 6238) and Base32 helpers of the OTP on-boarding.
using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Controller;

public static class Jwt
{
    public static string Sign(JsonObject payload, byte[] key, bool deflate = false)
    {
        var header = new JsonObject { ["alg"] = "HS256", ["typ"] = "JWT" };
        var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
        if (deflate)
        {
            header["zip"] = "DEF";
            using var output = new MemoryStream();
            using (var stream = new DeflateStream(output, CompressionLevel.Optimal))
            {
                stream.Write(body);
            }

            body = output.ToArray();
        }

        var signingInput = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." +
                           Base64Url.EncodeToString(body);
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

            var payload = JsonNode.Parse(ReadPayload(parts[0], parts[1])) as JsonObject;
            var exp = payload?["exp"]?.GetValue<long>();
            return exp == null || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? null : payload;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException
                                      or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>The payload of any JWT (signature not checked), e.g. the client's unsigned device claims token.</summary>
    public static JsonObject? ReadUnverified(string? token)
    {
        var parts = token?.Split('.');
        try
        {
            return parts is { Length: 3 } ? JsonNode.Parse(ReadPayload(parts[0], parts[1])) as JsonObject : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidDataException)
        {
            return null;
        }
    }

    private static byte[] ReadPayload(string header, string payload)
    {
        var body = Base64Url.DecodeFromChars(payload);
        if (JsonNode.Parse(Base64Url.DecodeFromChars(header))?["zip"]?.GetValue<string>() != "DEF")
        {
            return body;
        }

        using var input = new DeflateStream(new MemoryStream(body), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}

public static class Totp
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>The 6-digit code of a Base32 secret (HMAC-SHA1, 30 s steps).</summary>
    public static string Code(string base32Secret, DateTimeOffset? time = null)
    {
        var step = (time ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / 30;
        return Code(FromBase32(base32Secret), step);
    }

    /// <summary>Accepts the code of the current step and of one step before or after.</summary>
    public static bool Check(string base32Secret, string? code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return false;
        }

        var key = FromBase32(base32Secret);
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return new[] { step - 1, step, step + 1 }.Any(s => Code(key, s) == code.Trim());
    }

    public static string NewSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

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

    private static string ToBase32(byte[] data)
    {
        var result = new StringBuilder();
        for (var bit = 0; bit < data.Length * 8; bit += 5)
        {
            var index = 0;
            for (var i = 0; i < 5; i++)
            {
                var b = bit + i;
                index = (index << 1) | (b < data.Length * 8 ? (data[b / 8] >> (7 - b % 8)) & 1 : 0);
            }

            result.Append(Alphabet[index]);
        }

        return result.ToString();
    }

    private static byte[] FromBase32(string text)
    {
        var bits = new List<int>();
        foreach (var c in text.ToUpperInvariant().Where(c => c != '=' && c != ' '))
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0)
            {
                throw new FormatException($"'{c}' is not Base32.");
            }

            for (var i = 4; i >= 0; i--)
            {
                bits.Add((value >> i) & 1);
            }
        }

        var bytes = new byte[bits.Count / 8];
        for (var i = 0; i < bytes.Length * 8; i++)
        {
            bytes[i / 8] |= (byte)(bits[i] << (7 - i % 8));
        }

        return bytes;
    }
}
