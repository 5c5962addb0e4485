/*
 * Plain Exception subtype that carries only a message, with no inner exception or extra data.
 */
using System;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Exceptions
{
    public class InvalidClaimsTokenException : Exception
    {
        public InvalidClaimsTokenException(string message) : base(message)
        {
        }
    }
}
