/*
 * Supplies the localized text for a failed authentication. The certificate subclass overrides the
 * virtual property, so callers holding the base type get the certificate-specific key instead.
 */
namespace Shared.Client.Resources
{
  public class AuthenticationDisplayMessages
  {
    public virtual string AuthenticationFailed
    {
      get { return I18NHelper.Localize("AuthenticationDisplayMessages.AuthenticationFailed"); }
    }
  }

  public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
  {
    public override string AuthenticationFailed { get { return I18NHelper.Localize("CertificateAuthenticationDisplayMessages.AuthenticationFailed"); } }
  }
}
