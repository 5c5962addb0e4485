/*
 * Raised when a certificate fails validation. InvalidCa records whether chained validation was
 * used.
 */
using System.IO;

namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : IOException
{
    /// <summary>
    /// The message defaults to a generic invalid-certificate text.
    /// </summary>
    public CertificateInvalidException(bool usedChainedValidation, string message = "The certificate is not valid.")
        : base(message)
    {
        InvalidCa = usedChainedValidation;
    }

    public bool InvalidCa { get; }
}
