namespace Shared.Extensions;

public static class ObjectExtensions
{
    public static string PrintClassName(this object? o)
    {
        return o?.GetType().Name ?? "null";
    }
}
