using System;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller rejected the primary login (not the OTP) while on-boarding the device with an OTP:
    /// the user has to log in again.
    /// </summary>
    public class OnBoardingLoginException : Exception
    {
        public OnBoardingLoginException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
