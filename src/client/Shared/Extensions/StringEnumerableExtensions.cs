using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;

namespace Shared.Extensions;

public static class StringEnumerableExtensions
{
    public static string ToQuotedArrayString(this IEnumerable<string>? items)
    {
        return items == null ? "" : string.Join(", ", items.Select(item => $"'{item}'"));
    }

    public static bool CaseInsensitiveContains(this IEnumerable<string> items, string? value)
    {
        return items.Contains(value, StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string> items, string value)
    {
        return items.Where(item => !string.Equals(item, value, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string> items, string value)
    {
        if (items.CaseInsensitiveContains(value))
        {
            return items;
        }

        return items.Append(value).ToList();
    }

    /// <summary>
    /// True if one of the DNS suffixes equals the trusted one (case-insensitive, a trailing dot is ignored).
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string? trustedDnsSuffix,
        bool logWhatYouFind)
    {
        if (string.IsNullOrEmpty(trustedDnsSuffix))
        {
            return false;
        }

        var trusted = trustedDnsSuffix.TrimEnd('.');
        var found = false;
        foreach (var suffix in suffixes)
        {
            if (logWhatYouFind)
            {
                Log.Info($"Found DNS suffix '{suffix}'.");
            }

            if (string.Equals(suffix.TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase))
            {
                found = true;
                if (!logWhatYouFind)
                {
                    break;
                }
            }
        }

        return found;
    }
}
