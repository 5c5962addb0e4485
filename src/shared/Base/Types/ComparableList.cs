using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types;

/// <summary>
/// Force the list to implement "ContentEquals" so we can use .Equals properly an ignore the order of the given list.
/// This should not been used it for containers different than Lists. For other types, use the extension "ContentEquals"
/// </summary>
public class ComparableList : List<string>
{
    public ComparableList()
    {
    }

    public ComparableList(IEnumerable<string> list) : base(list)
    {
    }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        // Only another ComparableList can be equal. A plain List with the same items is not.
        if (obj is ComparableList asList)
        {
            return Equals(asList);
        }

        return false;
    }

    protected bool Equals(ComparableList other)
    {
        return other.ContentEquals(this);
    }

    /// <summary>
    /// The hash is the item count only. Lists with equal content in any order hash alike, and all
    /// lists of one length collide.
    /// </summary>
    public override int GetHashCode()
    {
        return Count;
    }
}
