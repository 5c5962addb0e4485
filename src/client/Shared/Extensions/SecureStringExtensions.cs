using System.Net;
using System.Security;

namespace Shared.Extensions;

public static class SecureStringExtensions
{
    public static SecureString? ToSecureString(this string? value)
    {
        if (value == null)
        {
            return null;
        }

        var secureString = new SecureString();
        foreach (var c in value)
        {
            secureString.AppendChar(c);
        }

        secureString.MakeReadOnly();
        return secureString;
    }

    public static string? ToSystemString(this SecureString? value)
    {
        return value == null ? null : new NetworkCredential("", value).Password;
    }
}
