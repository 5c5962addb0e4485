/*
 * Login handler stages from Setup to LoggingIn, numbered 0 to 4.
 */
namespace Shared.Client.Logic.Components.Login.Handler
{
    public enum LoginState
    {
        Setup,
        NeedsProcessing,
        Login,  // Interactive login.
        OnBoardingOtp,
        LoggingIn,
    }
}
