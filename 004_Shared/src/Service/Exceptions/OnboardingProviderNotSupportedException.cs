/*
 * Marks a provider as unsupported for onboarding; any handler that catches
 * ProviderNotSupportedException also catches it.
 */
namespace Shared.Service.Exceptions
{
    public class OnboardingProviderNotSupportedException: ProviderNotSupportedException
    {
        public OnboardingProviderNotSupportedException(string message): base(message)
        {
        }
    }
}
