/*
 * Plain Exception subtype carrying only the message passed to its constructor.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OidcException : Exception
    {
        public OidcException(string message) : base(message)
        {
        }
    }
}
