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
            var normalized = JsonSerializer.Serialize(jsonDocument.RootElement);
            return normalized;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
