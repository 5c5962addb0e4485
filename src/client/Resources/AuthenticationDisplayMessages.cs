/*
 * Gives each authentication method its own failure text. A caller holding the base type gets the
 * credentials message, and each subclass overrides the one virtual property to return its method's
 * localized message, read again on every access.
 */
namespace Shared.Client.Resources
{
    public class AuthenticationDisplayMessages
    {
        public virtual string AuthenticationFailed => DisplayMessages.CredentialsFailed;
    }

    public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed => DisplayMessages.CertificateFailed;
    }

    public class SamlAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed => DisplayMessages.SamlFailed;
    }

    public class OidcAuthenticationDisplayMessages : AuthenticationDisplayMessages
    {
        public override string AuthenticationFailed => DisplayMessages.OidcFailed;
    }
}
