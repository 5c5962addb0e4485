using System;
using Shared.Debug;

namespace Shared.Extensions;

public static class StringExtensions
{
    public static LogLevel ToLogLevel(this string level)
    {
        return Enum.Parse<LogLevel>(level, true);
    }
}
