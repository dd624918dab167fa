/*
 * Exposes client error, status and SAML response texts as static properties. Each one calls
 * I18NHelper.Localize on every read, so a language switch shows on the next access and nothing is
 * cached here. A key missing from the current language's bundle comes back as an empty string, not
 * null. ParseReason turns a reason code into one of these messages.
 */
namespace Shared.Client.Resources
{
  public static class DisplayMessages
  {
    /// <summary>
    /// Most keys are the property name with the "DisplayMessages." prefix, but several below use
    /// other prefixes or shortened names. Each key is a literal, so renaming a property does not
    /// change the key it reads.
    /// </summary>
    internal static string ApiIncompatibleError { get { return I18NHelper.Localize("DisplayMessages.ApiIncompatibleError"); } }
    internal static string CertificateNotAcceptedError { get { return I18NHelper.Localize("DisplayMessages.CertificateNotAcceptedError"); } }
    internal static string ControllerConnectionError { get { return I18NHelper.Localize("DisplayMessages.ControllerConnectionError"); } }
    internal static string CouldNotEstablishConnection { get { return I18NHelper.Localize("DisplayMessages.CouldNotEstablishConnection"); } }
    internal static string InternalError { get { return I18NHelper.Localize("DisplayMessages.InternalError"); } }
    /// <summary>
    /// Public, unlike most members here, so it can be read from outside this assembly; the few
    /// other public properties below share that reach.
    /// </summary>
    public static string InvalidCertificateError { get { return I18NHelper.Localize("DisplayMessages.InvalidCertificateError");} }
    internal static string InvalidIdentityProvider { get { return I18NHelper.Localize("DisplayMessages.InvalidIdentityProvider"); } }
    internal static string InvalidControllerUrl { get { return I18NHelper.Localize("DisplayMessages.InvalidControllerUrl"); } }
    internal static string NotAController { get { return I18NHelper.Localize("DisplayMessages.NotAController"); } }
    internal static string MissingIpV6Brackets { get { return I18NHelper.Localize("DisplayMessages.MissingIpV6Brackets"); } }
    internal static string LicenseError { get { return I18NHelper.Localize("DisplayMessages.LicenseError"); } }
    internal static string OnBoardingFailedError { get { return I18NHelper.Localize("DisplayMessages.OnBoardingFailedError"); } }
    internal static string OnBoardingRequired { get { return I18NHelper.Localize("DisplayMessages.OnBoardingRequired"); } }
    /// <summary>
    /// This is also what ParseReason returns for the reauthentication timeout reason.
    /// </summary>
    internal static string LogoutUserTimedOut { get { return I18NHelper.Localize("DisplayMessages.LogoutUserTimedOut"); } }
    internal static string NoEntitlementToken { get { return I18NHelper.Localize("DisplayMessages.NoEntitlementToken"); } }
    internal static string LoginFailed { get { return I18NHelper.Localize("DisplayMessages.LoginFailed"); } }
    internal static string SamlAlreadyConnectedError { get { return I18NHelper.Localize("DisplayMessages.SamlAlreadyConnectedError"); } }
    internal static string CertificateSignError { get { return I18NHelper.Localize("DisplayMessages.CertificateSignError"); } }
    internal static string CertificateNotFound { get { return I18NHelper.Localize("DisplayMessages.CertificateNotFound"); } }
    internal static string CertificateNotSupported { get { return I18NHelper.Localize("DisplayMessages.CertificateNotSupported"); } }
    internal static string RadiusReEnter { get { return I18NHelper.Localize("DisplayMessages.RadiusReEnter"); } }
    internal static string InvalidOtp { get { return I18NHelper.Localize("DisplayMessages.InvalidOtp"); } }
    internal static string AdditionalAuthenticationFailed { get { return I18NHelper.Localize("DisplayMessages.AdditionalAuthenticationFailed"); } }
    internal static string InvalidPassword { get { return I18NHelper.Localize("DisplayMessages.InvalidPassword"); } }
    /// <summary>
    /// The four SamlHttpResponse properties read keys under the "SamlResponse." prefix, not
    /// "DisplayMessages.".
    /// </summary>
    internal static string SamlHttpResponseTitle { get { return I18NHelper.Localize("SamlResponse.Title"); } }
    internal static string SamlHttpResponseSuccessfullyAuthenticated { get { return I18NHelper.Localize("SamlResponse.SuccessfullyAuthenticated"); } }
    internal static string SamlHttpResponseCloseWindow { get { return I18NHelper.Localize("SamlResponse.CloseWindow"); } }
    internal static string SamlHttpResponseClose { get { return I18NHelper.Localize("SamlResponse.Close"); } }
    internal static string DefaultOnBoardingOtpMessage { get { return I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpMessage"); } }
    public static string DefaultOnBoardingOtpPushMessage { get { return I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpPushMessage"); } }
    internal static string PleaseContactYourAdministrator { get { return I18NHelper.Localize("DisplayMessages.PleaseContactYourAdministrator"); } }
    internal static string ClientUpdate { get { return I18NHelper.Localize("DisplayMessages.ClientUpdate"); } }
    /// <summary>
    /// The AutoLogin status messages read keys under "AutologinStatusMessage.". The certificate
    /// variant without a name adds a ".Noname" suffix to the certificate key.
    /// </summary>
    internal static string AutoLoginControllerUrlStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.ControllerUrl"); } }
    internal static string AutoLoginIdpStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.Idp"); } }
    internal static string AutoLoginCredentialsStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.Credentials"); } }
    internal static string AutoLoginCertificateStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.Certificate"); } }
    internal static string AutoLoginCertificateNonameStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.Certificate.Noname"); } }
    internal static string AutoLoginSamlStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.Saml"); } }
    internal static string AutoLoginOnboardingStatusMessage { get { return I18NHelper.Localize("AutologinStatusMessage.Onboarding"); } }
    public static string ClientUpdateStartError { get { return I18NHelper.Localize("DisplayMessages.ClientUpdateStartError"); } }
    public static string ClientUpdateServiceError { get { return I18NHelper.Localize("DisplayMessages.ClientUpdateServiceError"); } }
    /// <summary>
    /// The FIDO2 keys drop the "Error" suffix of the property names; for example,
    /// FIDO2IncorrectKeyError reads "DisplayMessages.FIDO2IncorrectKey".
    /// </summary>
    internal static string FIDO2IncorrectKeyError { get { return I18NHelper.Localize("DisplayMessages.FIDO2IncorrectKey"); } }
    internal static string FIDO2UnlockKeyError { get { return I18NHelper.Localize("DisplayMessages.FIDO2UnlockKey"); } }
    internal static string FIDO2UnsupportedPlatform { get { return I18NHelper.Localize("DisplayMessages.FIDO2UnsupportedPlatform"); } }

    /// <summary>
    /// Maps a reason code to a user-facing message. "reauthenticationTimeout" yields
    /// LogoutUserTimedOut. Any other value, including null or a differently cased string, falls to
    /// default and yields null, so callers must handle a null result.
    /// </summary>
    public static string ParseReason(string reason)
    {
      switch (reason)
      {
        case "reauthenticationTimeout":
          return LogoutUserTimedOut;
        default:
          return null;
      }
    }
  }
}
