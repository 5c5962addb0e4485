/*
 * Reads and writes DateTime for System.Text.Json. Reading accepts whatever
 * Utf8JsonReader.TryGetDateTime parses and throws FormatException for anything else. Writing uses
 * the round-trip "O" format with the last four fraction digits removed. The result keeps three
 * fraction digits and the Kind suffix ("Z", an offset or nothing).
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// DateTime JSON Converter that omits ms
/// </summary>
public class NoFractionDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (typeToConvert != typeof(DateTime))
        {
            throw new FormatException();
        }

        // Fails for non-string tokens and for strings that are not ISO 8601, which leads to the
        // FormatException below.
        if (reader.TryGetDateTime(out DateTime result))
        {
            return result;
        }

        throw new FormatException();
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTime value,
        JsonSerializerOptions options)
    {
        // ISO 8601 format
        var buffer = new byte[33];
        var success =
            Utf8Formatter.TryFormat(value, buffer, out var bytesWritten, new StandardFormat('O'));
        if (!success)
        {
            throw new FormatException();
        }

        // Truncate fraction from the string
        var truncated = new byte[bytesWritten - 4];
        // The "O" output is "yyyy-MM-ddTHH:mm:ss.fffffffK", with the fraction in bytes 20–26.
        // Keeping bytes 0–22 and skipping 23–26 gives "yyyy-MM-ddTHH:mm:ss.fffK". For example, 28
        // bytes for a UTC value become 24, and 33 bytes with an offset become 29.
        Buffer.BlockCopy(buffer, 0, truncated, 0, 23);
        Buffer.BlockCopy(buffer, 27, truncated, 23, bytesWritten - 27);
        writer.WriteStringValue(truncated);
    }
}
