/*
 * A CryptographicException subtype with only a message, so any catch block for
 * CryptographicException also catches it.
 */
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Exceptions
{
    public class CryptographicCachedPinException : CryptographicException
    {

        public CryptographicCachedPinException(string message) : base(message)
        {
        }
    }
}
