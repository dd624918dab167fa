/*
 * Provides notification titles and texts as static properties. Each one looks up its
 * "Notification."-prefixed key through I18NHelper.Localize on every read, so it follows the
 * current language and gives an empty string for a key the bundle lacks.
 */
namespace Shared.Client.Resources
{
  public static class NotificationMessages
  {
    public static string NewRemedyMessages { get { return I18NHelper.Localize("Notification.NewRemedyMessages"); } }
    public static string TouchToTakeaction { get { return I18NHelper.Localize("Notification.TouchToTakeaction"); } }
    public static string DisplayMessageTitle { get { return I18NHelper.Localize("Notification.DisplayMessageTitle"); } }
    public static string EnterPasswordCredentialsTitle { get { return I18NHelper.Localize("Notification.EnterPasswordCredentialsTitle"); } }
    public static string EnterPasswordTitle { get { return I18NHelper.Localize("Notification.EnterPasswordTitle"); } }
    public static string ReasonTitle { get { return I18NHelper.Localize("Notification.ReasonTitle"); } }
    public static string OtpTitle { get { return I18NHelper.Localize("Notification.OtpTitle"); } }
    public static string ReauthenticateTitle { get { return I18NHelper.Localize("Notification.ReauthenticateTitle"); } }
  }
}
