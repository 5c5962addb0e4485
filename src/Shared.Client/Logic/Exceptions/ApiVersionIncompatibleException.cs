/*
 * Exception type that carries a message together with the exception that caused it as its inner
 * exception.
 */
using System;
using Shared.Client.Logic.Components.Controller;

namespace Shared.Client.Logic.Exceptions
{
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception e) : base(message, e)
        {
        }
    }
}
