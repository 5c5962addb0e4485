using System.Net.NetworkInformation;

namespace Shared.Extensions;

public static class ExceptionExtensions
{
    public static string GetMessage(this NetworkInformationException e)
    {
        return $"{e.Message} (error code {e.ErrorCode})";
    }
}
