/*
 * An IOException meaning an SSL connection could not be established.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class SslConnectException : IOException
{
    public SslConnectException(string message) : base(message) { }
}
