using System.IO;

namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : IOException
{
    public bool InvalidCa { get; }
}
