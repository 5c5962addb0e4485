/*
 * Exception with no message or data; callers can tell it apart only by its type.
 */
using System;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Exceptions
{
    public class NoEntitlementException : Exception
    {
        public NoEntitlementException()
        {

        }
    }
}
