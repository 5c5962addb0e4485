namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// Prefixes a log message with the name of the component that writes it.
    /// </summary>
    public static string CreateCallerLog(this string name, string message)
    {
        return $"[{name}] {message}";
    }
}
