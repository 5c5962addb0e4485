/*
 * Extension helpers around System.Text.Json that use camelCase property naming by default.
 * IndentedJson only adds indentation and keeps declared property names, so callers who pass it get
 * no camelCase. ToObject turns JsonException into FormatException with the offending text.
 * ToObjectFromType and ToArray let parse errors pass through unchanged, and ToTypeFromObject uses
 * default options, not the camelCase settings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Shared.Utility.Json;

public static class Serializer
{
    private static readonly JsonSerializerOptions DefaultSettings = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static readonly JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true
    };

    public static string ToJson(this object data, JsonSerializerOptions? customOptions = null)
    {
        return JsonSerializer.Serialize(data, customOptions ?? DefaultSettings);
    }

    public static T ToObject<T>(this string jsonString, JsonSerializerOptions? customOptions = null)
    {
        try
        {
            // The literal JSON "null" deserializes to null even though the return type says
            // otherwise.
            return JsonSerializer.Deserialize<T>(jsonString,
                customOptions ?? DefaultSettings)!;
        }
        catch (JsonException ex)
        {
            throw new FormatException($"Json not formatted correctly '{jsonString}'", ex);
        }
    }

    public static object? ToObjectFromType(string jsonString, System.Type type)
    {
        return JsonSerializer.Deserialize(jsonString, type, DefaultSettings);
    }

    /// <summary>
    /// Uses default options, so property names must match the declared casing exactly.
    /// </summary>
    public static T? ToTypeFromObject<T>(JsonNode container)
    {
        return container.Deserialize<T>();
    }

    public static List<T>? ToArray<T>(this string jsonString)
    {
        return JsonSerializer.Deserialize<List<T>>(jsonString, DefaultSettings);
    }
}
