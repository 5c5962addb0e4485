/*
 * Parses text and re-serializes its root element in compact form. It returns null for blank or
 * malformed JSON instead of throwing.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

public static class SafeJson
{
    public static string? TryNormalize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var jsonDocument = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(jsonDocument.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
