/*
 * Exception with no message; OtpMessage and Username are settable properties filled after
 * construction.
 */
using System;

namespace Shared.Client.Logic.Exceptions;

public class OnBoardingOtpException : Exception
{
    public string OtpMessage { get; set; }
    public string Username { get; set; }

    public OnBoardingOtpException() : base()
    {
    }
}
