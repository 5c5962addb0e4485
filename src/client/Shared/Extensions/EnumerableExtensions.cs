using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Extensions;

public static class EnumerableExtensions
{
    public static string ToArrayString<T>(this IEnumerable<T>? items)
    {
        return items == null ? "" : string.Join(", ", items);
    }

    public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T>? items)
    {
        return items ?? Enumerable.Empty<T>();
    }

    /// <summary>
    /// Shuffles the array in place.
    /// </summary>
    public static void Randomize<T>(this T[] array)
    {
        Random.Shared.Shuffle(array);
    }

    /// <summary>
    /// Compares the content of both collections, ignoring the order.
    /// </summary>
    public static bool ContentEquals<T>(this IEnumerable<T>? first, IEnumerable<T>? second)
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        var remaining = second.ToList();
        foreach (var item in first)
        {
            var index = remaining.FindIndex(other => Equals(item, other));
            if (index < 0)
            {
                return false;
            }

            remaining.RemoveAt(index);
        }

        return remaining.Count == 0;
    }

    /// <summary>
    /// Compares keys and values of both dictionaries, ignoring the order.
    /// </summary>
    public static bool ContentEquals<TKey, TValue>(this IDictionary<TKey, TValue>? first, IDictionary<TKey, TValue>? second)
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if (first == null || second == null || first.Count != second.Count)
        {
            return false;
        }

        foreach (var (key, value) in first)
        {
            if (!second.TryGetValue(key, out var otherValue) || !Equals(value, otherValue))
            {
                return false;
            }
        }

        return true;
    }
}
