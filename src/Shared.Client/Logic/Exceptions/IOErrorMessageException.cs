/*
 * ErrorMessageException subtype built from a message alone, so its ErrorMessage always gets code
 * 0.
 */
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Exceptions;

public class IOErrorMessageException : ErrorMessageException
{
    public IOErrorMessageException(string message) : base(message)
    {
    }
}
