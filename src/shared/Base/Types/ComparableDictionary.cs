using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types;

/// <summary>
/// Force the list to implement "ContentEquals" so we can use .Equals properly an ignore the order of the given dictionary.
/// This should not been used it for containers different than Dictionary. For other types, use the extension "ContentEquals"
/// </summary>
public class ComparableDictionary : Dictionary<string, object>
{
    public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
    {
    }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Only another ComparableDictionary can be equal. A plain Dictionary with the same content
        // is not.
        if (obj is ComparableDictionary asList)
        {
            return Equals(asList);
        }

        return false;
    }

    protected bool Equals(ComparableDictionary other)
    {
        return other.ContentEquals(this);
    }

    /// <summary>
    /// The hash is the entry count only. Content-equal dictionaries always hash alike, and any two
    /// with the same count collide.
    /// </summary>
    public override int GetHashCode()
    {
        return Count;
    }
}
