/*
 * Exception that wraps its message in an ErrorMessage object, optionally paired with a second
 * ErrorMessage for extra text; IOErrorMessageException builds on it.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    public class ErrorMessageException : Exception
    {
        public readonly ErrorMessage ErrorMessage;
        public readonly ErrorMessage ExtraErrorMessage;

        public ErrorMessageException(string message, int code = 0) : base(message)
        {
            ErrorMessage = new ErrorMessage(message, code);
        }

        /// <summary>
        /// Chains to the first constructor with code 0, so ErrorMessage is set before
        /// ExtraErrorMessage; the first constructor alone leaves ExtraErrorMessage unassigned.
        /// </summary>
        public ErrorMessageException(string message, string extraMessage) : this(message, 0)
        {
            ExtraErrorMessage = new ErrorMessage(extraMessage);
        }
    }
}
