/*
 * An IOException meaning a host name could not be resolved.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class DnsNotResolvedException : IOException
{
    public DnsNotResolvedException(string message) : base(message)
    {
    }
}
