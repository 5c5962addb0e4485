/*
 * Raised when the provider that is not supported is an onboarding provider.
 */
namespace Shared.Service.Exceptions;

public class OnboardingProviderNotSupportedException : ProviderNotSupportedException
{
    public OnboardingProviderNotSupportedException(string message) : base(message) { }
}
