/*
 * Converts enums to and from JSON strings for System.Text.Json. Each member maps to its
 * JsonPropertyName value when it has one, and to its declared name otherwise. The lookup tables
 * are built once per converter instance by reflecting over the public static fields of the enum.
 * Reading ignores case and throws JsonException for unknown strings or null. Writing a value with
 * no entry, such as a combination of flags, falls back to ToString.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public class JsonEnumMemberJsonConverter<T> : JsonConverter<T>
    where T : struct, Enum
{
    private readonly Dictionary<T, string> _enumToString = new();
    /// <summary>
    /// Names are matched ignoring case. If two names differ only by case, the later field
    /// overwrites the earlier one here.
    /// </summary>
    private readonly Dictionary<string, T> _stringToEnum = new(System.StringComparer.OrdinalIgnoreCase);

    public JsonEnumMemberJsonConverter()
    {
        foreach (var field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var enumValue = (T)field.GetValue(null)!;
            var enumMemberName = field.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                                 ?? field.Name;
            // Enum members that share a value overwrite each other, so the last such field's name
            // is the one written.
            _enumToString[enumValue] = enumMemberName;
            _stringToEnum[enumMemberName] = enumValue;
        }
    }

    public override T Read(ref Utf8JsonReader reader, System.Type typeToConvert,
        JsonSerializerOptions options)
    {
        // GetString throws InvalidOperationException for tokens that are not strings, such as
        // numbers.
        var enumString = reader.GetString();
        if (enumString != null && _stringToEnum.TryGetValue(enumString, out var enumValue))
            return enumValue;
        throw new JsonException($"Unable to convert \"{enumString}\" to enum {typeof(T)}");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(_enumToString.TryGetValue(value, out var enumMember)
            ? enumMember
            : value.ToString());
    }
}
