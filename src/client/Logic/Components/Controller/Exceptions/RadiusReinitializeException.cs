using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The RADIUS challenge was rejected: the OTP seed has to be initialized again.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public RadiusReinitializeException(HttpException innerException, string? errorDetails)
            : base(innerException.Message, innerException)
        {
            ExtraMessage = errorDetails;
        }

        /// <summary>
        /// The controller's explanation, if it gave one.
        /// </summary>
        public string? ExtraMessage { get; }
    }
}
